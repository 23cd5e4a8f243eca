/*
 * Projects a branch fork into the read models by rebuilding the parent map's state at the fork
 * version and copying it onto the new branch. Parent events are replayed into a fresh
 * MapAggregate, and its nodes, connectors and callouts are mapped to DTOs and upserted as JSONB
 * into the new branch's MapProjections row. The same replayed state then drives the creation of
 * effective property value records for nodes and connectors that have none yet on the new branch.
 * The canvas upsert runs immediately as raw SQL, but the property records are only added to the
 * passed context, so they are stored when the caller saves it. The SignalR readiness notice is
 * sent last, after both steps.
 */
using System.Text.Json;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.Interfaces;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Events.Branchs;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models;
using WelveLia.Projections.Models.Properties;

namespace WelveLia.Projections.Handlers.Map;

public class BranchForkedHandler(
    IEventStore eventStore,
    ILogger<BranchForkedHandler> logger,
    IMapper mapper,
    ISignalRNotificationService signalRService) : IDomainEventHandler<BranchForked>
{
  private readonly IEventStore _eventStore = eventStore;
  private readonly ILogger<BranchForkedHandler> _logger = logger;
  private readonly IMapper _mapper = mapper;
  private readonly ISignalRNotificationService _signalRService = signalRService;

  public async Task HandleAsync(BranchForked e, PSDatabaseContext db, CancellationToken ct = default)
  {
    _logger.LogInformation("Projecting BranchForked: NewBranch={NewBranchId} from ParentBranch={ParentBranchId} for Map={MapId} at ParentVersion={ForkVersion}", e.NewBranchId, e.ParentBranchId, e.MapId, e.ForkedAtStreamVersionOnParent);

    // 1. Load the parent map's aggregate state as it was at the point of the fork.
    // This is crucial for projecting the state of the new branch initially.
    _logger.LogDebug("Loading parent map state: Map={MapId}, ParentBranch={ParentBranchId}, UpToVersion={ForkVersion}", e.MapId, e.ParentBranchId, e.ForkedAtStreamVersionOnParent);
    // Only the parent history up to the fork version is replayed, so parent edits made after the
    // fork do not reach the new branch.
    var parentEvents = await _eventStore.LoadEventsAsync(e.MapId, e.ParentBranchId, e.ForkedAtStreamVersionOnParent, ct);
    var parentStateAtFork = new MapAggregate();
    // The branch id is set before any event is applied, so the replayed aggregate carries the
    // parent branch while it rebuilds.
    if (parentStateAtFork is IAggregateInternalSetter setter)
      setter.SetBranchId(e.ParentBranchId);
    // Events are applied only through IAggregateApplier; without it the aggregate stays empty and
    // the new canvas would have no elements.
    if (parentStateAtFork is IAggregateApplier applier)
    {
      foreach (var evt in parentEvents)
        applier.ApplyEvent(evt);
    }

    _logger.LogDebug("Parent map state at fork (Version {ParentVersion}) has {NodeCount} nodes, {ConnectorCount} connectors, and {CalloutCount} callouts.", 
        parentStateAtFork.Version, parentStateAtFork.Nodes.Count, parentStateAtFork.Connectors.Count, parentStateAtFork.Callouts.Count);

    var nodesForNewCanvas = _mapper.Map<List<MapNodeDto>>(parentStateAtFork.Nodes);
    var connectorsForNewCanvas = _mapper.Map<List<MapConnectorDto>>(parentStateAtFork.Connectors);
    var calloutsForNewCanvas = _mapper.Map<List<MapCalloutDto>>(parentStateAtFork.Callouts);

    // The parent row is read only for Notation and Level, and AsNoTracking keeps it out of the
    // context; with no parent row the insert falls back to an empty string and 0.
    var parentProjection = await db.MapProjections
        .AsNoTracking()
        .FirstOrDefaultAsync(p => p.MapId == e.MapId && p.BranchId == e.ParentBranchId, ct);

    var nodesJson = JsonSerializer.Serialize(nodesForNewCanvas);
    var connectorsJson = JsonSerializer.Serialize(connectorsForNewCanvas);
    var calloutsJson = JsonSerializer.Serialize(calloutsForNewCanvas);

    // The upsert is keyed on (MapId, BranchId), so handling the event again rewrites Nodes,
    // Connectors, Callouts and LastUpdatedAt but keeps the existing Id, Notation, Level and
    // Version. The JSON strings go in as text parameters, hence the ::jsonb casts, and the array
    // order must match @p0 to @p8.
    await db.Database.ExecuteSqlRawAsync(
      @"INSERT INTO ""BusinessKit"".""MapProjections"" (""Id"", ""MapId"", ""BranchId"", ""Notation"", ""Level"", ""Version"", ""Nodes"", ""Connectors"", ""Callouts"", ""IsDeleted"", ""LastUpdatedAt"")
              VALUES (@p0, @p1, @p2, @p3, @p4, 0, @p5::jsonb, @p6::jsonb, @p7::jsonb, false, @p8)
              ON CONFLICT (""MapId"", ""BranchId"") DO UPDATE SET
                ""Nodes"" = EXCLUDED.""Nodes"",
                ""Connectors"" = EXCLUDED.""Connectors"",
                ""Callouts"" = EXCLUDED.""Callouts"",
                ""LastUpdatedAt"" = EXCLUDED.""LastUpdatedAt""",
      new object[] { Guid.NewGuid(), e.MapId, e.NewBranchId, parentProjection?.Notation ?? string.Empty, parentProjection?.Level ?? 0, nodesJson, connectorsJson, calloutsJson, e.Timestamp }, ct);

    _logger.LogDebug("Upserted MapProjection for NewBranchId={NewBranchId} with {NodeCount} nodes, {ConnectorCount} connectors, {CalloutCount} callouts.",
        e.NewBranchId, nodesForNewCanvas.Count, connectorsForNewCanvas.Count, calloutsForNewCanvas.Count);

    // This takes the aggregate rather than the DTOs because it needs each element's Properties
    // list as it stood at the fork.
    await CopyEffectivePropertyValuesToNewBranchAsync(parentStateAtFork, e, db, ct);

    await _signalRService.BranchProjectionReadyEvent(e.MapId, e.NewBranchId, ct);
  }

  /// <summary>
  /// Creates one record per parent node or connector whose id has no record yet on the new branch;
  /// callouts get none here.
  /// </summary>
  private async Task CopyEffectivePropertyValuesToNewBranchAsync(MapAggregate parentStateAtFork,
                                                                 BranchForked e,
                                                                 PSDatabaseContext db,
                                                                 CancellationToken ct)
  {
    // Pre-load existing element IDs for the new branch in a single query to avoid per-element roundtrips.
    var existingElementIds = await db.AnalyticEffectivePropertyValues
      .AsNoTracking()
      .Where(p => p.MapId == e.MapId && p.BranchId == e.NewBranchId)
      .Select(p => p.ElementId)
      .ToListAsync(ct);

    // A single query plus a set lookup replaces one existence check per element.
    var existingSet = new HashSet<Guid>(existingElementIds);

    var newAevRecords = new List<AnalyticEffectivePropertyValue>();

    // Nodes
    foreach (var node in parentStateAtFork.Nodes)
    {
      // Skipping ids that already have a record keeps a repeated fork event from adding
      // duplicates.
      if (!existingSet.Contains(node.NodeId))
      {
        // The spread builds a new list for the branch, and a null parent list becomes an empty
        // one.
        newAevRecords.Add(new AnalyticEffectivePropertyValue
        {
          Id = Guid.NewGuid(),
          MapId = e.MapId,
          BranchId = e.NewBranchId,
          ElementId = node.NodeId,
          ElementType = PropertyElementType.Node,
          Properties = [.. (node.Properties ?? [])],
          LastUpdatedAt = e.Timestamp,
          SourceInfo = $"Forked from {e.ParentBranchId} at v{e.ForkedAtStreamVersionOnParent}"
        });
      }
    }

    // Connectors
    foreach (var conn in parentStateAtFork.Connectors)
    {
      if (!existingSet.Contains(conn.ConnectorId))
      {
        newAevRecords.Add(new AnalyticEffectivePropertyValue
        {
          Id = Guid.NewGuid(),
          MapId = e.MapId,
          BranchId = e.NewBranchId,
          ElementId = conn.ConnectorId,
          ElementType = PropertyElementType.Connector,
          Properties = [.. (conn.Properties ?? [])],
          LastUpdatedAt = e.Timestamp,
          SourceInfo = $"Forked from {e.ParentBranchId} at v{e.ForkedAtStreamVersionOnParent}"
        });
      }
    }

    // This happens when the parent had no nodes or connectors, or when every one already has a
    // record on the new branch.
    if (newAevRecords.Count == 0)
    {
      _logger.LogDebug("No AEV records to copy for NewBranchId={NewBranchId} (existing count: {ExistingCount})", e.NewBranchId, existingSet.Count);
      return;
    }

    // AddRange only tracks the records; nothing is written until the context is saved.
    db.AnalyticEffectivePropertyValues.AddRange(newAevRecords);
    _logger.LogInformation("Copied {Count} AEV records to NewBranchId={NewBranchId} from ParentBranchId={ParentBranchId}", newAevRecords.Count, e.NewBranchId, e.ParentBranchId);
  }
}

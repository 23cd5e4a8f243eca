/*
 * Computes diagram layouts without saving them. It can lay out steps and connections supplied in a
 * request, or a map already stored for a branch. Both public paths check the notation against the
 * strategy factory, load that notation's element styles and connector definitions from the
 * database, build a ProcessMapDto, and run the strategy for that notation. Each returns the result
 * together with that strategy's last diagnostics. For a stored map, the input comes from the
 * aggregate when the hot layer reports events or the projection is missing, deleted or has no
 * nodes; otherwise it comes from the projection. The laid-out result is then reduced to node
 * position and connector routing updates.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Application.DTOs.AutoLayout;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Ai.Services.Layout;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Projections.Models;

namespace WelveLia.Services.AutoLayout;

/// <summary>
/// Service for on-demand layout application. Loads notation data from DB,
/// runs INotationLayoutStrategy, and returns node positions + routing.
/// </summary>
public sealed class AutoLayoutService
{
    /// <summary>
    /// Serves two roles: it answers which notations are supported during validation, and it creates
    /// the strategy that computes the layout.
    /// </summary>
    private readonly NotationLayoutStrategyFactory _layoutStrategyFactory;
    /// <summary>
    /// Used to read map projections and notation metadata; nothing is written through it here.
    /// </summary>
    private readonly PSDatabaseContext _dbContext;
    private readonly IAggregateRepository<Domain.ProcessModeling.Aggregates.MapAggregate> _aggregateRepository;
    private readonly ILogger<AutoLayoutService> _logger;
    /// <summary>
    /// Optional. When it is null, LoadMapDataAsync skips the pending-event check and decides on
    /// projection state alone.
    /// </summary>
    private readonly IHotLayerStore? _hotLayerStore;

    public AutoLayoutService(
        NotationLayoutStrategyFactory layoutStrategyFactory,
        PSDatabaseContext dbContext,
        IAggregateRepository<Domain.ProcessModeling.Aggregates.MapAggregate> aggregateRepository,
        ILogger<AutoLayoutService> logger,
        IHotLayerStore? hotLayerStore = null)
    {
        _layoutStrategyFactory = layoutStrategyFactory;
        _dbContext = dbContext;
        _aggregateRepository = aggregateRepository;
        _logger = logger;
        _hotLayerStore = hotLayerStore;
    }

    /// <summary>Apply layout to given nodes/connectors (returns computed positions, doesn't persist).</summary>
    public async Task<ApplyLayoutResponse> ApplyLayoutAsync(ApplyLayoutRequest request, CancellationToken ct = default)
    {
        // Runs before any database work, so an empty notation fails with ArgumentException and an
        // unsupported one with NotSupportedException.
        ValidateNotation(request.Notation);
        // This lowercased value is the one placed in the DTO and passed to both the factory and
        // the notation lookup.
        var notation = request.Notation.ToLowerInvariant();

        _logger.LogInformation(
            "ApplyLayout: notation={Notation}, steps={StepCount}, connections={ConnCount}, name='{Name}'",
            notation, request.Steps.Count, request.Connections.Count, request.Name);

        // Load notation metadata from DB
        var (elementStylesMap, connectors) = await LoadNotationDataAsync(notation, ct);

        // Build ProcessMapDto from request
        var processMap = new ProcessMapDto
        {
            Id = Guid.NewGuid().ToString(),
            Name = request.Name,
            Notation = notation,
            Steps = request.Steps,
            Connections = request.Connections
        };

        // Apply layout via strategy
        var strategy = _layoutStrategyFactory.Create(notation);
        // The strategy receives a map whose Id is a new GUID on every call, so the result is tied
        // to no stored map; the returned MapDto is passed back unchanged.
        var mapDto = await strategy.ApplyLayoutAsync(processMap, elementStylesMap, connectors, ct: ct);

        // Read from the same strategy instance immediately after its layout call.
        var diagnostics = strategy.GetLastLayoutDiagnostics();

        _logger.LogInformation("ApplyLayout completed: nodes={NodeCount}, connectors={ConnectorCount}",
            mapDto.Nodes.Count, mapDto.Connectors.Count);

        return new ApplyLayoutResponse
        {
            Map = mapDto,
            Diagnostics = diagnostics
        };
    }

    /// <summary>Auto-layout existing map (returns computed positions and routing, doesn't persist).</summary>
    public async Task<AutoLayoutExistingMapResponse> AutoLayoutExistingMapAsync(
        AutoLayoutExistingMapRequest request, CancellationToken ct = default)
    {
        _logger.LogInformation("AutoLayoutExistingMap: mapId={MapId}, branchId={BranchId}",
            request.MapId, request.BranchId);

        // Load map data
        var (processMap, notation) = await LoadMapDataAsync(request.MapId, request.BranchId, ct);
        // Validation can only happen after loading, because here the notation comes from the
        // stored aggregate or projection (already lowercased there).
        ValidateNotation(notation);

        // Load notation metadata
        var (elementStylesMap, connectors) = await LoadNotationDataAsync(notation, ct);

        _logger.LogInformation("AutoLayoutExistingMap: notation={Notation}, steps={StepCount}, connections={ConnCount}",
            notation, processMap.Steps.Count, processMap.Connections.Count);

        // Apply layout
        var strategy = _layoutStrategyFactory.Create(notation);
        var mapDto = await strategy.ApplyLayoutAsync(processMap, elementStylesMap, connectors, ct: ct);

        var diagnostics = strategy.GetLastLayoutDiagnostics();

        // Extract updates
        var nodePositions = ExtractNodePositionUpdates(mapDto);
        // The pre-layout processMap is passed so routing updates can carry the connector IDs the
        // stored map already uses instead of IDs the strategy assigned.
        var connectorUpdates = ExtractConnectorRoutingUpdates(mapDto, processMap);

        _logger.LogInformation("AutoLayoutExistingMap completed: nodeUpdates={NodeCount}, connectorUpdates={ConnCount}",
            nodePositions.Count, connectorUpdates.Count);

        // Only positions, routing and diagnostics are returned; applying them to the map is left
        // to the caller.
        return new AutoLayoutExistingMapResponse
        {
            NodePositions = nodePositions,
            ConnectorUpdates = connectorUpdates,
            Diagnostics = diagnostics
        };
    }

    // ==================== Private Helpers ====================

    /// <summary>
    /// Load map data with HYBRID approach: Hot Layer + Projections (CQRS).
    /// Checks Hot Layer first for pending commands, then falls back to projections for committed data.
    /// </summary>
    private async Task<(ProcessMapDto processMap, string notation)> LoadMapDataAsync(
        Guid mapId,
        Guid branchId,
        CancellationToken ct)
    {
        // HYBRID APPROACH: Check Hot Layer for pending commands

        var hasPendingHotLayerEvents = false;
        // Without an injected store, hasPendingHotLayerEvents stays false.
        if (_hotLayerStore != null)
        {
            try
            {
                hasPendingHotLayerEvents = await _hotLayerStore.HasEventsAsync(mapId, branchId, ct);
            }
            catch (Exception ex)
            {
                // A failed check is logged and treated as "no pending events", so the decision
                // below then rests on the projection alone.
                _logger.LogWarning(ex, "Failed to check Hot Layer for Map {MapId}, Branch {BranchId}", mapId, branchId);
            }
        }

        // Check projection availability

        var projection = await _dbContext.MapProjections
            .GetByMapAndBranchAsync(mapId, branchId, ct);

        // Example: a projection that exists, is not deleted but has zero nodes counts as empty, so
        // the aggregate is tried even with no pending events.
        var isProjectionEmpty = projection == null || projection.IsDeleted || projection.Nodes.Count == 0;

        // Use aggregate if: pending Hot Layer commands OR empty projection
        if (hasPendingHotLayerEvents || isProjectionEmpty)
        {
            _logger.LogInformation(
                "Loading from aggregate (hasPendingHotLayer={HasPending}, projectionEmpty={IsEmpty}): Map {MapId}, Branch {BranchId}",
                hasPendingHotLayerEvents, isProjectionEmpty, mapId, branchId);

            // Any exception here, including the missing-notation InvalidOperationException thrown
            // just below, is caught and logged, and control falls through to the projection.
            try
            {
                var aggregate = await _aggregateRepository.LoadAsync(mapId, branchId, long.MaxValue, ct);

                // A null aggregate or one with no nodes falls through to the projection path
                // without a log entry.
                if (aggregate != null && aggregate.Nodes.Count > 0)
                {
                    var notation = aggregate.Notation?.ToLowerInvariant()
                        ?? throw new InvalidOperationException("Aggregate has no Notation set");

                    // The notation is known to be non-null at this point, so the "bpmn" default
                    // inside ConvertAggregateToProcessMap cannot apply on this path.
                    return (ConvertAggregateToProcessMap(aggregate, mapId), notation);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Failed to load aggregate for Map {MapId}, Branch {BranchId}. Falling back to projection.",
                    mapId, branchId);
            }
        }

        // Fallback to projection

        if (projection == null)
            throw new InvalidOperationException($"MapProjection not found for MapId={mapId}, BranchId={branchId}");

        // Reaching here with a missing or deleted projection means the aggregate path failed or
        // had no nodes, so the call ends in InvalidOperationException.
        if (projection.IsDeleted)
            throw new InvalidOperationException($"MapProjection is deleted: MapId={mapId}, BranchId={branchId}");

        var projectionNotation = projection.Notation?.ToLowerInvariant()
            ?? throw new InvalidOperationException("MapProjection has no Notation set");

        // A non-deleted projection with zero nodes still reaches this return when the aggregate
        // also had none, so layout then runs on an empty step list.
        return (ConvertProjectionToProcessMap(projection), projectionNotation);
    }

    /// <summary>Validate that the notation is supported by the factory.</summary>
    private void ValidateNotation(string notation)
    {
        // Null, empty and whitespace-only values all fail here.
        if (string.IsNullOrWhiteSpace(notation))
            throw new ArgumentException("Notation must not be empty", nameof(notation));
        if (!_layoutStrategyFactory.IsSupported(notation))
        {
            // The supported list is built only on failure, for the error message.
            var supported = string.Join(", ", _layoutStrategyFactory.GetSupportedNotations());
            throw new NotSupportedException(
                $"Notation '{notation}' is not supported for auto-layout. Supported: {supported}");
        }
    }

    /// <summary>Load notation metadata (element styles + connectors) from database.</summary>
    private async Task<(Dictionary<string, (int Id, Domain.ProcessModeling.Entities.Configuration.NotationElementStyles Styles)> elementStylesMap, List<Domain.ProcessModeling.Entities.Configuration.NotationConnector> connectors)>
        LoadNotationDataAsync(string notation, CancellationToken ct)
    {
        // Every notation is loaded with its elements, element styles, connectors and connector
        // styles, then filtered in memory; the failure message below needs the full list of names.
        var notations = await _dbContext.Notations
            .Include(x => x.NotationElements)
            .ThenInclude(ne => ne.Styles)
            .Include(x => x.NotationConnectors)
            .ThenInclude(nc => nc.Style)
            .ToListAsync(ct);

        // Matching ignores case, so a stored "BPMN" matches the lowercased "bpmn"; if several
        // names match, the first one loaded wins.
        var notationEntity = notations.FirstOrDefault(n => n.Name.Equals(notation, StringComparison.OrdinalIgnoreCase));
        if (notationEntity == null)
            throw new InvalidOperationException(
                $"Notation '{notation}' not found in database. Available: {string.Join(", ", notations.Select(n => n.Name))}");

        // Keyed by element name with the default case-sensitive comparer; ToDictionary throws
        // ArgumentException if two elements of the notation share a name.
        var elementStylesMap = notationEntity.NotationElements.ToDictionary(
            e => e.Name,
            e => (e.Id, e.Styles));

        var connectors = notationEntity.NotationConnectors.ToList();

        return (elementStylesMap, connectors);
    }

    /// <summary>Convert MapAggregate to ProcessMapDto for layout computation.</summary>
    private static ProcessMapDto ConvertAggregateToProcessMap(Domain.ProcessModeling.Aggregates.MapAggregate aggregate, Guid mapId)
    {
        // X and Y are set to zero; only size, type, label and group carry over, so stored
        // coordinates do not feed into the layout. A null label becomes an empty string.
        var steps = aggregate.Nodes.Select(node => new ProcessStepDto
        {
            Id = node.NodeId.ToString(),
            Name = node.Label ?? string.Empty,
            Type = node.Type,
            GroupId = node.GroupId,
            Position = new ProcessStepPositionDto
            {
                X = 0,
                Y = 0,
                Width = node.Width,
                Height = node.Height
            }
        }).ToList();

        // The connector type's name is lowercased to produce the text type the DTO expects.
        var connections = aggregate.Connectors.Select(conn => new ProcessConnectionDto
        {
            Id = conn.ConnectorId.ToString(),
            FromStepId = conn.FromNodeId.ToString(),
            ToStepId = conn.ToNodeId.ToString(),
            Type = conn.Type.ToString().ToLowerInvariant()
        }).ToList();

        // The "N" format gives the map GUID as 32 hex digits without hyphens.
        return new ProcessMapDto
        {
            Id = mapId.ToString(),
            Name = $"AutoLayout-{mapId:N}",
            Notation = aggregate.Notation?.ToLowerInvariant() ?? "bpmn",
            Steps = steps,
            Connections = connections
        };
    }

    /// <summary>Convert MapProjection to ProcessMapDto for layout computation.</summary>
    private static ProcessMapDto ConvertProjectionToProcessMap(MapProjection projection)
    {
        // Same zeroed positions as the aggregate path; a node without Type becomes "task", and
        // missing Data gives an empty name and no group.
        var steps = projection.Nodes.Select(node => new ProcessStepDto
        {
            Id = node.Id.ToString(),
            Name = node.Data?.Label ?? string.Empty,
            Type = node.Type ?? "task",
            GroupId = node.Data?.GroupId,
            Position = new ProcessStepPositionDto
            {
                X = 0,
                Y = 0,
                Width = node.Width,
                Height = node.Height
            }
        }).ToList();

        // Every projection connector is sent with type "normal", whereas the aggregate path keeps
        // each connector's stored type.
        var connections = projection.Connectors.Select(conn => new ProcessConnectionDto
        {
            Id = conn.Id.ToString(),
            FromStepId = conn.Source.ToString(),
            ToStepId = conn.Target.ToString(),
            Type = "normal"
        }).ToList();

        return new ProcessMapDto
        {
            Id = projection.MapId.ToString(),
            Name = $"AutoLayout-{projection.MapId:N}",
            Notation = projection.Notation?.ToLowerInvariant() ?? "bpmn",
            Steps = steps,
            Connections = connections
        };
    }

    /// <summary>Extract node position updates from layouted MapDto.</summary>
    private static List<NodePositionUpdate> ExtractNodePositionUpdates(MapDto layoutedMap)
    {
        // One update per laid-out node; a null, empty or non-GUID ParentId becomes null instead of
        // raising an error.
        return layoutedMap.Nodes
            .Select(node => new NodePositionUpdate
            {
                NodeId = node.Id,
                X = node.Position.X,
                Y = node.Position.Y,
                Width = node.Width,
                Height = node.Height,
                ParentId = Guid.TryParse(node.ParentId, out var parentIdGuid) ? parentIdGuid : null,
                LabelPlacement = node.Data?.LabelPlacement
            })
            .ToList();
    }

    /// <summary>Extract connector routing updates from layouted MapDto.</summary>
    private static List<ConnectorRoutingUpdate> ExtractConnectorRoutingUpdates(
        MapDto layoutedMap,
        ProcessMapDto processMap)
    {
        // Build mapping: (FromStepId, ToStepId) -> original connection ID from processMap
        // This ensures ConnectorUpdates use the correct connector IDs that exist in the client
        var connectionIdByFromTo = processMap.Connections
            .Where(c => !string.IsNullOrEmpty(c.Id) && Guid.TryParse(c.Id, out _))
            .GroupBy(c => (FromStepId: c.FromStepId?.ToLowerInvariant() ?? string.Empty, ToStepId: c.ToStepId?.ToLowerInvariant() ?? string.Empty))
            .ToDictionary(g => g.Key, g => Guid.Parse(g.First().Id));

        // Only connections with GUID IDs enter the lookup, and for a repeated from/to pair the
        // first one wins, so parallel connectors between the same two steps all resolve to that
        // one ID.
        return layoutedMap.Connectors
            .Select(conn =>
            {
                // Both sides are lowercased so differing GUID casing still matches; tuple equality
                // compares by position, so the element names Source/Target versus
                // FromStepId/ToStepId do not matter.
                var key = (Source: conn.Source.ToString().ToLowerInvariant(), Target: conn.Target.ToString().ToLowerInvariant());
                // When no original connection has these endpoints, the strategy's own connector Id
                // is kept.
                var connectorId = connectionIdByFromTo.TryGetValue(key, out var originalId) ? originalId : conn.Id;

                // Missing anchor data defaults to TopCenter on both ends; without Data or Points,
                // Waypoints is null rather than an empty list.
                return new ConnectorRoutingUpdate
                {
                    ConnectorId = connectorId,
                    SourceAnchor = conn.Data?.SourceAnchor ?? ConnectorAnchors.TopCenter,
                    TargetAnchor = conn.Data?.TargetAnchor ?? ConnectorAnchors.TopCenter,
                    Waypoints = conn.Data?.Points?.Select(p => new WaypointDto
                    {
                        X = p.X,
                        Y = p.Y,
                        Index = p.Index
                    }).ToList()
                };
            })
            .ToList();
    }
}

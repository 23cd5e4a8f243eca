/*
 * Projects a MapCreated event into read-model rows through the caller's database context and then
 * places the map in the analytic tree. A map already soft-deleted is skipped before any write.
 * Otherwise the approval state is looked up, and raw SQL inserts the MapProjection and
 * AnalyticHierarchy rows and upserts the ActivePointer row. If no live breakdown edge names this
 * map as a child, a root-tree notification is queued to run after commit. Otherwise the map is
 * attached under its parent at once.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Events.Map;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models;

namespace WelveLia.Projections.Handlers.Map;

/// <summary>
/// Synchronous projection: MapCreated → inserts MapProjection, ActivePointers, and AnalyticHierarchies rows.
/// </summary>
public class MapCreatedHandler : IDomainEventHandler<MapCreated>
{
    private readonly ILogger<MapCreatedHandler> _logger;
    private readonly ITreeChangeNotificationService _treeNotification;
    private readonly IPostCommitActionCollector _postCommit;
    private readonly ITreeMaterializerService _tree;

    public MapCreatedHandler(
        ILogger<MapCreatedHandler> logger,
        ITreeChangeNotificationService treeNotification,
        IPostCommitActionCollector postCommit,
        ITreeMaterializerService tree)
    {
        _logger = logger;
        _treeNotification = treeNotification;
        _postCommit = postCommit;
        _tree = tree;
    }

    /// <summary>
    /// Replaying the same event does not duplicate rows, because of the ON CONFLICT clauses.
    /// MapProjections and AnalyticHierarchies keep whichever row came first. ActivePointers is
    /// overwritten: if a map points to branch A and an event for branch B arrives, the pointer
    /// moves to B with the new timestamp. Without an approval process, Status is stored as 0.
    /// </summary>
    public async Task HandleAsync(MapCreated e, PSDatabaseContext db, CancellationToken ct = default)
    {
        _logger.LogInformation(
            "Projecting MapCreated: MapId={MapId}, BranchId={BranchId}, Title='{Title}'",
            e.AggregateId, e.BranchId, e.Title);

        // Guard: a map that is already soft-deleted (DeletedOn != NULL) is not projected,
        // so it is not resurrected into MapProjections and AnalyticHierarchies.
        var isSoftDeleted = await db.Maps
            .AsNoTracking()
            .IgnoreQueryFilters()
            .AnyAsync(m => m.Id == e.AggregateId && m.DeletedOn != null, ct);

        // Returning here skips every insert and never queues or performs the tree step, so a
        // deleted map leaves no trace in the read model.
        if (isSoftDeleted)
        {
            _logger.LogWarning(
                "MapCreatedHandler: Map {MapId} is soft-deleted, skipping projection to avoid phantom hierarchy record",
                e.AggregateId);
            return;
        }

        // Resolve CurrentState from the approval process if one exists (fallback is 0)
        var currentState = await db.ApprovalProcesses
            .Where(ap => ap.MapId == e.AggregateId)
            .Select(ap => (int?)ap.CurrentState)
            .FirstOrDefaultAsync(ct) ?? 0;

        // MapProjection — starts at version 0
        await db.Database.ExecuteSqlRawAsync(@"
            INSERT INTO ""BusinessKit"".""MapProjections"" (""Id"", ""MapId"", ""BranchId"", ""Notation"", ""Level"", ""Version"", ""Nodes"", ""Connectors"", ""Callouts"", ""IsDeleted"", ""LastUpdatedAt"")
              VALUES (@p0, @p1, @p2, @p3, @p4, 0, '[]'::jsonb, '[]'::jsonb, '[]'::jsonb, false, @p5)
              ON CONFLICT (""MapId"", ""BranchId"") DO NOTHING",
            Guid.NewGuid(), e.AggregateId, e.BranchId, e.Notation ?? "", (int)e.Level, e.Timestamp);

        // ActivePointer — upsert so that the map points to the event's branch
        await db.Database.ExecuteSqlRawAsync(@"
            INSERT INTO ""BusinessKit"".""ActivePointers"" (""MapId"", ""BranchId"", ""LastUpdatedAt"")
              VALUES (@p0, @p1, @p2)
              ON CONFLICT (""MapId"") DO UPDATE SET ""BranchId"" = EXCLUDED.""BranchId"", ""LastUpdatedAt"" = EXCLUDED.""LastUpdatedAt""",
            e.AggregateId, e.BranchId, e.Timestamp);

        // AnalyticHierarchy
        await db.Database.ExecuteSqlRawAsync(@"
            INSERT INTO ""BusinessKit"".""AnalyticHierarchies"" (""MapId"", ""Path"", ""Title"", ""Level"", ""Notation"", ""NotationVariant"", ""Status"", ""LastUpdatedAt"", ""CreatedOn"")
              VALUES (@p0, @p1::ltree, @p2, @p3, @p4, @p5, @p6, @p7, @p8)
              ON CONFLICT (""MapId"") DO NOTHING",
            e.AggregateId, e.AggregateId.ToLTreeLabel(), e.Title ?? "", (short)e.Level, e.Notation ?? "", e.NotationVariant, currentState, DateTimeOffset.UtcNow, e.Timestamp.UtcDateTime);

        // Check for a "breakdown" link going INTO this map (child)
        var existingParentId = await db.MapLinkEdges
            .AsNoTracking()
            .Where(x => x.ChildMapId == e.AggregateId && !x.IsDeleted)
            .Select(x => (Guid?)x.ParentMapId)
            .FirstOrDefaultAsync(ct);

        // The edge lookup takes the first non-deleted edge with no ordering. If several parents
        // link to this map, which one is used is not fixed.
        if (!existingParentId.HasValue)
        {
            // Analytic tree seed: defer via the post-commit collector so the root map is
            // added to the analytic tree only after the projection rows are committed.
            var rootMapId = e.AggregateId;
            // The map id is copied into a local before the lambda captures it. The queued action
            // receives its own token (ct2) when the collector runs it, not the handler's ct.
            _postCommit.Enqueue(async ct2 =>
            {
                // A null parent marks the map as a root of the analytic tree.
                await _treeNotification.NotifyMapAddedAsync(rootMapId, null, TreeType.Analytic, ct2);
            });
        }
        else
        {
            // This map is a child in a breakdown link — attach to parent's analytic tree
            await AttachToParentAsync(existingParentId.Value, e, db, ct);
        }
    }

    /// <summary>
    /// The parent is read with query filters ignored, so a soft-deleted parent is still found and
    /// then rejected explicitly. The attach is skipped when the parent row is missing, has
    /// DeletedOn set, or MapHierarchyRules does not allow the child's level under the parent's
    /// notation and level.
    /// </summary>
    private async Task AttachToParentAsync(Guid parentMapId, MapCreated e, PSDatabaseContext db, CancellationToken ct)
    {
        var parentMap = await db.Maps
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(map => map.Id == parentMapId)
            .Select(map => new { map.Notation, map.Level, map.DeletedOn })
            .FirstOrDefaultAsync(ct);

        if (parentMap is null || parentMap.DeletedOn is not null ||
            !MapHierarchyRules.IsValidChildLevel(parentMap.Notation, parentMap.Level, e.Level))
        {
            // When the parent row is missing, parentMap?.Level logs as null. Skipping is not
            // treated as an error, and the projection rows written earlier stay in place.
            _logger.LogInformation(
                "MapCreatedHandler: Skipping tree attach. ParentMap={ParentMapId}, ChildMap={ChildMapId}, ParentLevel={ParentLevel}, ChildLevel={ChildLevel}",
                parentMapId, e.AggregateId, parentMap?.Level, e.Level);
            return;
        }

        // Unlike the root case, this attach runs right away inside the handler, before the
        // surrounding transaction commits.
        await _tree.AttachAnalyticAsync(parentMapId, e.AggregateId, ct);
    }
}

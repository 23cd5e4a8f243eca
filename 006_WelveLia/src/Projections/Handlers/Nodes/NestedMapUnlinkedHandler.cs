/*
 * Applies a nested-map unlink event to the read side: it clears the link fields on the parent
 * map's node in its projection, detaches the child map from the analytic and product trees unless
 * it is soft-deleted, queues an analytic property rebuild, marks matching product link edges
 * deleted and upserts the parent's active pointer. The child map id comes from the event or else
 * from the node's stored link, and every child-specific step is skipped when neither supplies one.
 * Tree notifications are deferred to the post-commit collector. The projection and edge edits stay
 * tracked on the context rather than saved here.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Domain.ProcessModeling.Events.Map;
using WelveLia.Infrastructure.BackgroundJobs;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Projections.Models;
using WelveLia.Shared.Enums;

namespace WelveLia.Projections.Handlers.Nodes;

public class NestedMapUnlinkedHandler : IDomainEventHandler<NestedMapUnlinked>
{
    private readonly ILogger<NestedMapUnlinkedHandler> _logger;
    private readonly IPropertyRebuildQueue _propertyQueue;
    private readonly ITreeMaterializerService _tree;
    private readonly ITreeChangeNotificationService _treeNotification;
    private readonly IPostCommitActionCollector _postCommit;

    public NestedMapUnlinkedHandler(
        ILogger<NestedMapUnlinkedHandler> logger,
        IPropertyRebuildQueue propertyQueue,
        ITreeMaterializerService tree,
        ITreeChangeNotificationService treeNotification,
        IPostCommitActionCollector postCommit)
    {
        _logger = logger;
        _propertyQueue = propertyQueue;
        _tree = tree;
        _treeNotification = treeNotification;
        _postCommit = postCommit;
    }

    public async Task HandleAsync(NestedMapUnlinked e, PSDatabaseContext db, CancellationToken ct = default)
    {
        var mapProjection = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);

        // Guid.Empty stands for "child unknown" and gates the detach, edge and notification steps
        // below.
        Guid childMapId = e.ChildMapId ?? Guid.Empty;

        if (mapProjection != null)
        {
            // Find the node that was linked.
            var node = mapProjection.Nodes.FirstOrDefault(n => n.Id == e.NodeId);
            // A node that exists but has no NestedMapId also falls to the warning branch, so the
            // event's ChildMapId, possibly empty, is what gets logged.
            if (node != null && node.Data.NestedMapId.HasValue)
            {
                // The event's own ChildMapId wins; the node's stored link only fills the gap when
                // the event carries none.
                if (childMapId == Guid.Empty)
                {
                    childMapId = node.Data.NestedMapId.Value;
                }
                // Nodes and their Data are records, so the node is rebuilt with `with` and swapped
                // into a copied list at the same index, and the property is then reassigned rather
                // than edited in place.
                var nodeIndex = mapProjection.Nodes.IndexOf(node);

                var updatedData = node.Data with
                {
                    NestedMapId = null,
                    NestedMapTitle = null
                };

                var updatedNode = node with { Data = updatedData };
                var updatedNodes = mapProjection.Nodes.ToList();
                updatedNodes[nodeIndex] = updatedNode;
                mapProjection.Nodes = updatedNodes;

                mapProjection.LastUpdatedAt = e.Timestamp;
                _logger.LogDebug("Updated MapProjection for ParentMap={MapId}, Node={NodeId}, unlinked ChildMapId={ChildMapId}",
                    e.AggregateId, e.NodeId, childMapId);
            }
            else
            {
                _logger.LogWarning("Node {NodeId} (linked to {ChildMapId}) not found in MapProjection for ParentMap={MapId}, Branch={BranchId}",
                    e.NodeId, childMapId, e.AggregateId, e.BranchId);
            }
        }
        else
        {
            _logger.LogWarning("MapProjection not found for ParentMap={MapId}, Branch={BranchId}", e.AggregateId, e.BranchId);
        }

        if (childMapId != Guid.Empty)
        {
            // IgnoreQueryFilters lets soft-deleted maps be seen at all, and AsNoTracking keeps
            // this check out of the change tracker.
            var childMapDeleted = await db.Maps.IgnoreQueryFilters().AsNoTracking().AnyAsync(m => m.Id == childMapId && m.DeletedOn != null, ct);
            if (childMapDeleted)
            {
                _logger.LogWarning("NestedMapUnlinkedHandler: Skipping tree detach — child map {ChildMapId} is soft-deleted", childMapId);
            }
            else
            {
                // Detach analytics: remove from Analytic tree hierarchy.
                await _tree.DetachAnalyticAsync(childMapId, ct);

                // Detach product from Business tree if it was a child of the parent map in Business tree.
                await _tree.DetachProductIfPublishedAsync(e.AggregateId, e.BranchId, childMapId, ct);
            }
        }

        // Runs even when the projection or node was missing, so the parent's analytic properties
        // are rebuilt in every case.
        _propertyQueue.EnqueueAnalytic(e.AggregateId, e.BranchId);

        // Mark related product link edges as deleted.
        // Callers that need fresh edges should check IsDeleted when using this data.
        if (childMapId != Guid.Empty)
        {
            // Only edges still live for this parent and child pair are loaded. Their changes are
            // tracked by the context, and nothing in this method saves them.
            var edges = await db.ProductLinkEdges
                .Where(x => x.ParentMapId == e.AggregateId && x.ChildMapId == childMapId && !x.IsDeleted)
                .ToListAsync(ct);

            foreach (var edge in edges)
            {
                edge.IsDeleted = true;
                edge.LastUpdatedAt = e.Timestamp;
            }
        }

        // Update active map pointer for the parent map.
        // Uses database-level upsert to prevent concurrent handler race conditions.
        await db.Database.ExecuteSqlRawAsync(@"INSERT INTO ""BusinessKit"".""ActivePointers"" (""MapId"", ""BranchId"", ""LastUpdatedAt"")
              VALUES (@p0, @p1, @p2)
              ON CONFLICT (""MapId"") DO UPDATE SET ""BranchId"" = EXCLUDED.""BranchId"", ""LastUpdatedAt"" = EXCLUDED.""LastUpdatedAt""",
            new object[] { e.AggregateId, e.BranchId, e.Timestamp }, ct);

        // Broadcast extensions after save. Unlinking changes both hierarchy families.
        if (childMapId != Guid.Empty)
        {
            // Copies of the ids are taken for the deferred lambdas, which run later with their own
            // cancellation token.
            var capturedChildMapId = childMapId;
            var parentMapId = e.AggregateId;
            // One notification is queued for each tree type, Analytic and Product, matching the
            // two detach calls above.
            _postCommit.Enqueue(async postCt =>
                await _treeNotification.NotifyMapMovedAsync(capturedChildMapId, parentMapId, null, TreeType.Analytic, postCt));
            _postCommit.Enqueue(async postCt =>
                await _treeNotification.NotifyMapMovedAsync(capturedChildMapId, parentMapId, null, TreeType.Product, postCt));
        }
    }
}

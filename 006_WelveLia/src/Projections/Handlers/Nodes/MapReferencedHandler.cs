/*
 * Projects a map-reference event onto the read model using the caller's database context. It
 * rewrites the matching node in the map's branch projection so the node points at the referenced
 * map instead of a nested child, then keeps the reference edges and the map's active-branch row in
 * step. If the node had been nested before, it also detaches that child from the analytic tree
 * and, when published, the product tree. It soft-deletes the nesting link, queues an analytic
 * property rebuild and defers move notifications until after commit. Entity changes are only
 * staged on the context, because the handler never calls SaveChanges, while the raw upsert at the
 * end executes immediately.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Infrastructure.BackgroundJobs;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Projections.Models;
using WelveLia.Shared.Enums;

namespace WelveLia.Projections.Handlers.Nodes;

/// <summary>
/// Handler that projects MapReferenced events to MapNodeProjection.ReferencedMapId column.
/// Updates the flattened column for efficient querying (MVP aggregate column approach).
/// </summary>
public class MapReferencedHandler : IDomainEventHandler<MapReferenced>
{
    private readonly ILogger<MapReferencedHandler> _logger;
    private readonly IPropertyRebuildQueue _propertyQueue;

    private readonly ITreeMaterializerService _tree;
    private readonly ITreeChangeNotificationService _treeNotification;
    /// <summary>
    /// Callbacks queued here run later with their own token (innerCt), not with the ct passed to
    /// HandleAsync.
    /// </summary>
    private readonly IPostCommitActionCollector _postCommit;

    public MapReferencedHandler(
        ILogger<MapReferencedHandler> logger,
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

    public async Task HandleAsync(MapReferenced e, PSDatabaseContext db, CancellationToken ct = default)
    {
        _logger.LogInformation(
            "Projecting MapReferenced: Map={MapId}, Branch={BranchId}, Node={NodeId} -> SourceMap={SourceMapId}",
            e.AggregateId, e.BranchId, e.NodeId, e.SourceMapId);

        // Track previous values if node already exists in projection (reference change)
        Guid? previousNestedMapId = null;
        // Both values stay null when the projection or the node is missing, so the detach block
        // and the previous-edge cleanup below are skipped in that case.
        Guid? previousReferencedMapId = null;

        // Update the map projection - find the node and update its ReferencedMapId
        var mapProjection = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);

        if (mapProjection != null)
        {
            // Matching is by node id only; if no node matches, only the projection update is
            // skipped and edge and pointer writes still happen.
            var node = mapProjection.Nodes.FirstOrDefault(n => n.Id == e.NodeId);
            if (node != null)
            {
                // Capture previous values for reference change handling
                previousNestedMapId = node.Data.NestedMapId;
                // These values are read before the node is overwritten. If SourceMapId matches no
                // map, the title query below returns null and ReferencedMapTitle is stored as
                // null.
                previousReferencedMapId = node.Data.ReferencedMapId;

                // Get the title of the referenced map (reference display name)
                var referencedMapTitle = await db.Maps
                    .AsNoTracking()
                    .Where(m => m.Id == e.SourceMapId)
                    .Select(m => m.Title)
                    .FirstOrDefaultAsync(ct);

                // Find index of node to update
                var nodeIndex = mapProjection.Nodes.IndexOf(node);

                // Update the node data with new MVP aggregate column values
                // Also clear any existing nested map references (swapping a nested node to a map reference)
                var updatedData = node.Data with
                {
                    ReferencedMapId = e.SourceMapId,
                    ReferencedMapTitle = referencedMapTitle,
                    NestedMapId = null,
                    NestedMapTitle = null
                };

                // Create updated node with new data (record 'with' syntax)
                var updatedNode = node with { Data = updatedData };

                // Replace in list
                var nodesList = mapProjection.Nodes.ToList();
                // ToList keeps the order, so the index found in the original list addresses the
                // same node in the copy, which is then assigned back as a whole.
                nodesList[nodeIndex] = updatedNode;
                mapProjection.Nodes = nodesList;

                // Update denormalization fields
                mapProjection.LastUpdatedAt = e.Timestamp;

                _logger.LogDebug(
                    "Updated MapProjection for Map={MapId}, Node={NodeId} with SourceMapId={SourceMapId}",
                    e.AggregateId, e.NodeId, e.SourceMapId);
            }
            else
            {
                // Only a warning is logged; the handler continues and still writes reference edges
                // and the active pointer.
                _logger.LogWarning(
                    "Node {NodeId} not found in MapProjection for Map={MapId}, Branch={BranchId}",
                    e.NodeId, e.AggregateId, e.BranchId);
            }
        }
        else
        {
            _logger.LogWarning(
                "MapProjection not found for Map={MapId}, Branch={BranchId}",
                e.AggregateId, e.BranchId);
        }

        // Handle reference change: if node was previously nested to a child map, remove that child
        if (previousNestedMapId.HasValue)
        {
            // The plain Guid is captured so the post-commit closures below, which run after this
            // method returns, see a fixed value.
            var capturedPreviousNestedMapId = previousNestedMapId.Value;
            _logger.LogInformation(
                "Detaching previously nested map {ChildMapId} from analytic tree due to reference change",
                capturedPreviousNestedMapId);

            // Detach child from analytic tree
            await _tree.DetachAnalyticAsync(capturedPreviousNestedMapId, ct);

            // Also detach product tree if published
            await _tree.DetachProductIfPublishedAsync(e.AggregateId, e.BranchId, capturedPreviousNestedMapId, ct);

            // Soft-delete the nested membership link in MapLinkEdges
            var linkEdge = await db.MapLinkEdges
                .FirstOrDefaultAsync(x => x.ParentMapId == e.AggregateId &&
                                          x.BranchId == e.BranchId &&
                                          x.ChildMapId == previousNestedMapId.Value, ct);
            if (linkEdge != null)
            {
                linkEdge.IsDeleted = true;
                linkEdge.LastUpdatedAt = e.Timestamp;
                db.MapLinkEdges.Update(linkEdge);
            }

            // The rebuild is queued for the parent map's branch, whose analytic properties change
            // once the child is detached.
            _propertyQueue.EnqueueAnalytic(e.AggregateId, e.BranchId);

            // The result decides whether a product-tree notification is queued, alongside the
            // analytic one that is always queued in this block.
            var existing = await db.PublishedVersions
                .AnyAsync(pv => pv.MapId == e.AggregateId && pv.SourceBranchId == e.BranchId, ct);

            // A newParentMapId of null reports that the child was moved out from under this map
            // without a new parent.
            _postCommit.Enqueue(async innerCt =>
            {
                await _treeNotification.NotifyMapMovedAsync(
                    capturedPreviousNestedMapId,
                    oldParentMapId: e.AggregateId,
                    newParentMapId: null,
                    treeType: TreeType.Analytic,
                    ct: innerCt);
            });

            if (existing)
            {
                _postCommit.Enqueue(async innerCt =>
                {
                    await _treeNotification.NotifyMapMovedAsync(
                        capturedPreviousNestedMapId,
                        oldParentMapId: e.AggregateId,
                        newParentMapId: null,
                        treeType: TreeType.Product,
                        ct: innerCt);
                });
            }
        }

        // Update MapReferenceEdge for the new reference target
        if (previousReferencedMapId.HasValue && previousReferencedMapId != e.SourceMapId)
        {
            // This runs only when the target actually changed. For example, if the node previously
            // referenced map A and now references B, A's edge is soft-deleted here and B's edge is
            // added or revived below. If the target is unchanged, only the upsert below touches
            // the edge.
            var prevEdge = await db.MapReferenceEdges
                .FirstOrDefaultAsync(x => x.ParentMapId == e.AggregateId &&
                                          x.BranchId == e.BranchId &&
                                          x.ReferencedMapId == previousReferencedMapId.Value, ct);
            if (prevEdge != null)
            {
                prevEdge.IsDeleted = true;
                prevEdge.LastUpdatedAt = e.Timestamp;
                db.MapReferenceEdges.Update(prevEdge);
            }
        }

        // No IsDeleted condition is applied here, so when this query returns an edge that was
        // soft-deleted earlier, that edge is revived instead of a duplicate being added.
        var edge = await db.MapReferenceEdges
            .FirstOrDefaultAsync(x => x.ParentMapId == e.AggregateId &&
                                      x.BranchId == e.BranchId &&
                                      x.ReferencedMapId == e.SourceMapId, ct);

        if (edge == null)
        {
            // A new edge gets a fresh id and starts live. A repeated event for the same target
            // takes the else branch instead of adding a second row.
            db.MapReferenceEdges.Add(new MapReferenceEdge
            {
                Id = Guid.NewGuid(),
                ParentMapId = e.AggregateId,
                ReferencedMapId = e.SourceMapId,
                BranchId = e.BranchId,
                LastUpdatedAt = e.Timestamp,
                IsDeleted = false
            });
        }
        else
        {
            edge.IsDeleted = false;
            edge.LastUpdatedAt = e.Timestamp;
            db.MapReferenceEdges.Update(edge);
        }

        // The upsert keeps one row per MapId and records this event's branch as the active one. On
        // conflict, BranchId and LastUpdatedAt are overwritten. Values bind positionally to @p0,
        // @p1 and @p2, and the statement runs immediately rather than waiting for SaveChanges.
        await db.Database.ExecuteSqlRawAsync(
            @"INSERT INTO ""BusinessKit"".""ActivePointers"" (""MapId"", ""BranchId"", ""LastUpdatedAt"")
              VALUES (@p0, @p1, @p2)
              ON CONFLICT (""MapId"") DO UPDATE SET ""BranchId"" = EXCLUDED.""BranchId"", ""LastUpdatedAt"" = EXCLUDED.""LastUpdatedAt""",
            new object[] { e.AggregateId, e.BranchId, e.Timestamp }, ct);
    }
}

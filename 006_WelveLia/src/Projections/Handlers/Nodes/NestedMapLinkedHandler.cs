/*
 * Projects a NestedMapLinked event. The parent node's projection gets the child map's id and
 * title, the child is attached in the analytic tree, a parent-child link edge is added or revived,
 * and an analytic property rebuild is queued for the parent. A tree notification is deferred until
 * after commit. Every step after the node update runs even when the node or projection is missing.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Domain.ProcessModeling.Events.Map;
using WelveLia.Infrastructure.BackgroundJobs;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Projections.Models;
using WelveLia.Shared.Enums;

namespace WelveLia.Projections.Handlers.Nodes;

public partial class NestedMapLinkedHandler : IDomainEventHandler<NestedMapLinked>
{
    private readonly ILogger<NestedMapLinkedHandler> _logger;
    private readonly IPropertyRebuildQueue _propertyQueue;
    private readonly ITreeMaterializerService _tree;
    private readonly ITreeChangeNotificationService _treeNotification;
    private readonly IPostCommitActionCollector _postCommit;

    public NestedMapLinkedHandler(ILogger<NestedMapLinkedHandler> logger,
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

    /// <summary>
    /// The reverse of NestedMapUnlinkedHandler: the node gets the child map, the child joins the
    /// analytic tree under the parent, the link edge is written and the parent's properties queued.
    /// </summary>
    public async Task HandleAsync(NestedMapLinked e, PSDatabaseContext db, CancellationToken ct = default)
    {
        var mapProjection = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);
        var node = mapProjection?.Nodes.FirstOrDefault(n => n.Id == e.NodeId);
        if (node != null)
        {
            // The title is read without tracking and is null if no map row has the child id. Any
            // existing reference on the node is cleared as the nested map is set.
            var title = await db.Maps.AsNoTracking().Where(m => m.Id == e.ChildMapId).Select(m => m.Title).FirstOrDefaultAsync(ct);
            var nodes = mapProjection!.Nodes.ToList();
            nodes[nodes.IndexOf(node)] = node with { Data = node.Data with { NestedMapId = e.ChildMapId, NestedMapTitle = title, ReferencedMapId = null, ReferencedMapTitle = null } };
            mapProjection.Nodes = nodes;
            mapProjection.LastUpdatedAt = e.Timestamp;
        }
        else
            _logger.LogWarning("Node {NodeId} or MapProjection not found for ParentMap={MapId}, Branch={BranchId}", e.NodeId, e.AggregateId, e.BranchId);

        await _tree.AttachAnalyticAsync(e.AggregateId, e.ChildMapId, ct);

        // This is an upsert keyed by parent, branch and child. An existing edge is marked not
        // deleted and given the new timestamp instead of a second row being added.
        var edge = await db.MapLinkEdges.FirstOrDefaultAsync(x => x.ParentMapId == e.AggregateId && x.BranchId == e.BranchId && x.ChildMapId == e.ChildMapId, ct);
        if (edge == null)
            db.MapLinkEdges.Add(new MapLinkEdge { Id = Guid.NewGuid(), ParentMapId = e.AggregateId, ChildMapId = e.ChildMapId, BranchId = e.BranchId, LastUpdatedAt = e.Timestamp });
        else
        {
            edge.IsDeleted = false;
            edge.LastUpdatedAt = e.Timestamp;
        }

        _propertyQueue.EnqueueAnalytic(e.AggregateId, e.BranchId);

        // The ids are copied to locals so the deferred delegate captures only them. The
        // notification is enqueued on the collector rather than awaited here, and it receives its
        // own cancellation token when it runs.
        var childMapId = e.ChildMapId;
        var parentMapId = e.AggregateId;
        _postCommit.Enqueue(async postCt =>
            await _treeNotification.NotifyMapAddedAsync(childMapId, parentMapId, TreeType.Analytic, postCt));
    }
}

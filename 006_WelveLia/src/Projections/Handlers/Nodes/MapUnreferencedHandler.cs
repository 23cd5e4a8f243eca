/*
 * Projects a MapUnreferenced event onto read models. On the projection for the event's map and
 * branch, it clears one node's referenced-map id and title, stamps the event time, and
 * soft-deletes the matching reference edge. Nothing is saved here; all changes stay on the passed
 * context.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;

namespace WelveLia.Projections.Handlers.Nodes;

public class MapUnreferencedHandler : IDomainEventHandler<MapUnreferenced>
{
    private readonly ILogger<MapUnreferencedHandler> _logger;

    public MapUnreferencedHandler(ILogger<MapUnreferencedHandler> logger)
    {
        _logger = logger;
    }

    public async Task HandleAsync(MapUnreferenced e, PSDatabaseContext db, CancellationToken ct = default)
    {
        _logger.LogInformation(
            "Projecting MapUnreferenced: Map={MapId}, Branch={BranchId}, Node={NodeId}",
            e.AggregateId,
            e.BranchId,
            e.NodeId);

        var map = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);
        if (map is not null)
        {
            var node = map.Nodes.FirstOrDefault(n => n.Id == e.NodeId);
            // The pattern both requires the node and captures its referenced map id, which is
            // needed later to find the edge. A node without a reference falls through to the
            // warning below and nothing changes.
            if (node?.Data.ReferencedMapId is { } sourceMapId)
            {
                var idx = map.Nodes.IndexOf(node);
                // Each node is replaced through a record copy, so the list is copied, the entry at
                // idx is swapped for a copy with both reference fields set to null, and the new
                // list is assigned back to Nodes.
                var nodes = map.Nodes.ToList();
                nodes[idx] = node with
                {
                    Data = node.Data with
                    {
                        ReferencedMapId = null,
                        ReferencedMapTitle = null
                    }
                };
                map.Nodes = nodes;

                map.LastUpdatedAt = e.Timestamp;

                _logger.LogDebug(
                    "Updated MapProjection for Map={MapId}, Node={NodeId}, unreferenced SourceMapId={SourceMapId}",
                    e.AggregateId,
                    e.NodeId,
                    sourceMapId);

                // Only the first edge matching parent map, branch and referenced map is marked
                // deleted. If none exists, only the projection is updated.
                var edge = await db.MapReferenceEdges
                    .FirstOrDefaultAsync(x =>
                            x.ParentMapId == e.AggregateId &&
                            x.BranchId == e.BranchId &&
                            x.ReferencedMapId == sourceMapId,
                        ct);

                if (edge != null)
                {
                    edge.IsDeleted = true;
                    edge.LastUpdatedAt = e.Timestamp;
                    db.MapReferenceEdges.Update(edge);
                }
            }
            else
            {
                _logger.LogWarning(
                    "Node {NodeId} not found or has no reference in MapProjection for Map={MapId}, Branch={BranchId}",
                    e.NodeId,
                    e.AggregateId,
                    e.BranchId);
            }
        }
        else
        {
            _logger.LogWarning(
                "MapProjection not found for Map={MapId}, Branch={BranchId}",
                e.AggregateId,
                e.BranchId);
        }
    }
}

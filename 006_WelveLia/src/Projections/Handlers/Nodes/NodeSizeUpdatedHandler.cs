/*
 * Applies a node resize event to the map projection. The matching node record is copied with the
 * new width and height, set both on the node and on its nested Style. The copy then goes into a
 * fresh copy of the node list, which replaces the projection's list. A missing projection or node
 * is logged as a warning and leaves everything unchanged, and this method never calls SaveChanges.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Projections.Handlers.Nodes
{
    public class NodeSizeUpdatedHandler : IDomainEventHandler<NodeSizeUpdated>
    {
        private readonly ILogger<NodeSizeUpdatedHandler> _logger;
        public NodeSizeUpdatedHandler(ILogger<NodeSizeUpdatedHandler> logger)
        {
            _logger = logger;
        }
        public async Task HandleAsync(NodeSizeUpdated e, PSDatabaseContext db, CancellationToken ct = default)
        {
            _logger.LogInformation("Projecting NodeSizeUpdated: Map={MapId}, Branch={BranchId}, Node={NodeId}, Width={Width}, Height={Height}",
                e.AggregateId, e.BranchId, e.NodeId, e.NewWidth, e.NewHeight);

            var mapProjection = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);
            if (mapProjection == null)
            {
                _logger.LogWarning("Map projection not found for MapId={MapId}, BranchId={BranchId}", e.AggregateId, e.BranchId);
                return;
            }

            var nodeDto = mapProjection.Nodes.FirstOrDefault(n => n.Id == e.NodeId);
            if (nodeDto != null)
            {
                // Node records are immutable, so `with` builds a copy. The size is written twice,
                // because the node and its Style each carry their own Width and Height.
                var updatedNodeDto = nodeDto with
                {
                    Width = e.NewWidth,
                    Height = e.NewHeight,
                    Style = nodeDto.Style with
                    {
                        Width = e.NewWidth,
                        Height = e.NewHeight
                    }
                };

                // FindIndex locates the node's slot so the copy keeps the node's original position
                // in the list.
                var index = mapProjection.Nodes.FindIndex(n => n.Id == e.NodeId);
                if (index != -1)
                {
                    // The list is copied before writing the slot, so the list object held by the
                    // projection is never modified. The copy is then assigned back.
                    var updatedNodes = mapProjection.Nodes.ToList();
                    updatedNodes[index] = updatedNodeDto;
                    mapProjection.Nodes = updatedNodes;

                    // The timestamp comes from the event, not the clock, and is set only when a
                    // node was actually replaced.
                    mapProjection.LastUpdatedAt = e.Timestamp;
                    _logger.LogDebug("Updated node size in MapProjection for Node {NodeId} to Width={Width}, Height={Height}",
                        e.NodeId, e.NewWidth, e.NewHeight);
                }
            }
            else
            {
                _logger.LogWarning("Node not found in projection for NodeSizeUpdated: Map={MapId}, Branch={BranchId}, Node={NodeId}",
                    e.AggregateId, e.BranchId, e.NodeId);
            }
        }
    }
}

/*
 * Applies a node-removal event to the read model. It deletes the node's analytic property-value
 * row and drops the node from the map projection. It also drops every connector whose source or
 * target is that node. When no remaining node still references the removed node's referenced map,
 * it soft-deletes the matching map-reference edge. All changes are made on the passed context, and
 * this method never calls SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Projections.Models;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Projections.Handlers.Nodes
{
    public class NodeRemovedFromMapHandler : IDomainEventHandler<NodeRemovedFromMap>
    {
        private readonly ILogger<NodeRemovedFromMapHandler> _logger;
        public NodeRemovedFromMapHandler(ILogger<NodeRemovedFromMapHandler> logger) => _logger = logger;
        public async Task HandleAsync(NodeRemovedFromMap e, PSDatabaseContext db, CancellationToken ct = default)
        {
            // The property-value row is keyed by map, branch and element id. It is removed even
            // when the map projection turns out to be missing below.
            var propertyValues = await db.AnalyticEffectivePropertyValues
                .FirstOrDefaultAsync(p =>
                    p.MapId == e.AggregateId &&
                    p.BranchId == e.BranchId &&
                    p.ElementId == e.NodeId, ct);
            if (propertyValues != null)
            {
                db.AnalyticEffectivePropertyValues.Remove(propertyValues);
            }
            _logger.LogInformation("Projecting NodeRemovedFromMap: Map={MapId}, Branch={BranchId}, Node={NodeId}",
      e.AggregateId, e.BranchId, e.NodeId);

            var mapProjection = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);

            if (mapProjection != null)
            {
                var initiallyRemovedNode = mapProjection.Nodes.FirstOrDefault(n => n.Id == e.NodeId);
                // The referenced map id is read from the original node list before filtering,
                // because the node is gone from remainingNodes afterwards.
                var removedReferencedMapId = initiallyRemovedNode?.Data?.ReferencedMapId;

                var initialNodeCount = mapProjection.Nodes.Count;
                // Nodes is replaced with a new filtered list rather than edited in place. A count
                // difference is the only signal that the node was actually present.
                var remainingNodes = mapProjection.Nodes.Where(n => n.Id != e.NodeId).ToList();
                bool isChanged = false;
                if (remainingNodes.Count != initialNodeCount)
                {
                    mapProjection.Nodes = remainingNodes;
                    isChanged = true;
                    _logger.LogDebug("Removed node {NodeId} from MapProjection.Nodes", e.NodeId);
                }
                if (removedReferencedMapId.HasValue)
                {
                    // This check uses remainingNodes, so the removed node itself is excluded. For
                    // example, if nodes A and B both reference map M and A is removed, B still
                    // references M and the edge is kept.
                    bool isRecursiveRemoval = remainingNodes.Any(n =>
                        n.Data?.ReferencedMapId == removedReferencedMapId);

                    if (!isRecursiveRemoval)
                    {
                        var edgeToDelete = await db.MapReferenceEdges.FirstOrDefaultAsync(x =>
                            x.ParentMapId == e.AggregateId &&
                            x.BranchId == e.BranchId &&
                            x.ReferencedMapId == removedReferencedMapId.Value, ct);

                        if (edgeToDelete != null)
                        {
                            // The edge is flagged IsDeleted and kept in the table, not removed.
                            edgeToDelete.IsDeleted = true;
                            edgeToDelete.LastUpdatedAt = e.Timestamp;
                            db.MapReferenceEdges.Update(edgeToDelete);
                        }
                    }
                }

                var initialConnectorCount = mapProjection.Connectors.Count;
                // A connector is dropped if either end is the removed node. For example, 5
                // connectors with 2 touching the node leave 3, and the log reports 2.
                var remainingConnectors = mapProjection.Connectors
                    .Where(c => c.Source != e.NodeId && c.Target != e.NodeId).ToList();
                if (remainingConnectors.Count != initialConnectorCount)
                {
                    mapProjection.Connectors = remainingConnectors;
                    isChanged = true;
                    var removedCount = initialConnectorCount - remainingConnectors.Count;
                    _logger.LogDebug("Removed {RemovedCount} connectors linked to Node {NodeId} from MapProjection.Connectors", removedCount, e.NodeId);
                }
                // LastUpdatedAt moves only when nodes or connectors changed. An edge soft-delete
                // alone does not touch the projection's timestamp.
                if (isChanged)
                {
                    mapProjection.LastUpdatedAt = e.Timestamp;
                }
            }
            else
            {
                _logger.LogWarning("MapProjection not found for Map {MapId}, Branch {BranchId} during NodeRemovedFromMap.", e.AggregateId, e.BranchId);
            }
        }
    }
}

/*
 * Clears a node's link to an object source in the map projection for the event's map and branch.
 * It finds the node's index and copies its Data with ObjectSourceDataSetId and ObjectSourceRowKey
 * set to null. The copy goes into a new Nodes list, and LastUpdatedAt takes the event time. A
 * missing projection or node logs a warning and returns early without changes.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;

namespace WelveLia.Projections.Handlers.Nodes;

public class NodeUnlinkedFromObjectSourceHandler : IDomainEventHandler<NodeUnlinkedFromObjectSource>
{
    private readonly ILogger<NodeUnlinkedFromObjectSourceHandler> _logger;

    public NodeUnlinkedFromObjectSourceHandler(ILogger<NodeUnlinkedFromObjectSourceHandler> logger)
    {
        _logger = logger;
    }

    public async Task HandleAsync(NodeUnlinkedFromObjectSource e, PSDatabaseContext db, CancellationToken ct = default)
    {
        var map = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);

        if (map is null)
        {
            _logger.LogWarning(
                "MapProjection not found for NodeUnlinkedFromObjectSource: Map={MapId}, Branch={BranchId}",
                e.AggregateId, e.BranchId);
            return;
        }

        var nodeIndex = map.Nodes.FindIndex(node => node.Id == e.NodeId);
        if (nodeIndex == -1)
        {
            _logger.LogWarning(
                "Node not found in projection for NodeUnlinkedFromObjectSource: Map={MapId}, Branch={BranchId}, Node={NodeId}",
                e.AggregateId, e.BranchId, e.NodeId);
            return;
        }

        var node = map.Nodes[nodeIndex];
        // Only the two object-source fields are cleared; every other node and Data field carries
        // over through the record copies, so unlinking an already unlinked node just writes nulls
        // again.
        var updatedNode = node with
        {
            Data = node.Data with
            {
                ObjectSourceDataSetId = null,
                ObjectSourceRowKey = null
            }
        };

        var updatedNodes = map.Nodes.ToList();
        updatedNodes[nodeIndex] = updatedNode;

        map.Nodes = updatedNodes;
        map.LastUpdatedAt = e.Timestamp;

        _logger.LogDebug(
            "Unlinked node {NodeId} from object source in MapProjection",
            e.NodeId);
    }
}

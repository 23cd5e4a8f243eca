using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging; // Required for logging
using WelveLia.Domain.ProcessModeling.Events.Nodes; // Required for NodeMovedOnMap event
using WelveLia.Infrastructure.Persistence.Context; // Required for PSDatabaseContext
using WelveLia.Projections.Helpers; // Required for GetByMapAndBranchAsync extension
using WelveLia.Shared; // Required for IDomainEventHandler

namespace WelveLia.Projections.Handlers.Nodes;

/// <summary>
/// Handles NodeMovedOnMap events - updates DB2 and DB1 node positions
/// </summary>
public class NodeMovedOnMapHandler(
    ILogger<NodeMovedOnMapHandler> logger) : IDomainEventHandler<NodeMovedOnMap>
{
    private readonly ILogger<NodeMovedOnMapHandler> _logger = logger;

    /// <summary>
    /// A missing projection or node only logs a warning; the move is then dropped.
    /// </summary>
    public async Task HandleAsync(
        NodeMovedOnMap e,
        PSDatabaseContext db,
        CancellationToken ct = default)
    {
        _logger.LogInformation("Projecting NodeMovedOnMap: Map={MapId}, Branch={BranchId}, Node={NodeId}, NewX={NewX}, NewY={NewY}",
            e.AggregateId, e.BranchId, e.NodeId, e.X, e.Y);

        // DB2: Update position in JSONB
        var mapCanvas = await db.MapProjections
            .GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);

        if (mapCanvas != null)
        {
            var node = mapCanvas.Nodes.FirstOrDefault(n => n.Id == e.NodeId);
            // Position, ParentId and Data.GroupId all come from this event. A null GroupId takes
            // the node out of its group in both ParentId and Data.GroupId. A set one is written to
            // ParentId as the Guid's default hyphenated string.
            if (node != null)
            {
                // Update position and GroupId (parent frame)
                var updated = node with { 
                    Position = new() { X = e.X, Y = e.Y },
                    ParentId = e.GroupId?.ToString(),
                    Data = node.Data with { GroupId = e.GroupId }
                };
                // IndexOf compares by equality. Because node was taken from this same list, a
                // match is expected, and the else branch only logs.
                var index = mapCanvas.Nodes.IndexOf(node);
                if (index != -1) // Should exist
                {
                    var nodesList = mapCanvas.Nodes.ToList(); // Create a mutable list
                    nodesList[index] = updated; // Replace the old node with the updated one
                    mapCanvas.Nodes = nodesList; // Assign the modified list back
                    mapCanvas.LastUpdatedAt = e.Timestamp;

                    _logger.LogDebug("Updated node position to X={X}, Y={Y}, GroupId={GroupId} in MapProjection for Node {NodeId}",
                        e.X, e.Y, e.GroupId, e.NodeId);
                }
                else
                {
                    _logger.LogWarning("Node {NodeId} found but its index was not, in MapProjection for Map {MapId}, Branch {BranchId}. This should not happen.", e.NodeId, e.AggregateId, e.BranchId);
                }
            }
            else
            {
                _logger.LogWarning("Node {NodeId} not found in MapProjection for Map {MapId}, Branch {BranchId} during NodeMovedOnMap.", e.NodeId, e.AggregateId, e.BranchId);
            }
        }
        else
        {
            _logger.LogWarning("MapProjection not found for Map {MapId}, Branch {BranchId} during NodeMovedOnMap.", e.AggregateId, e.BranchId);
        }

    }
}

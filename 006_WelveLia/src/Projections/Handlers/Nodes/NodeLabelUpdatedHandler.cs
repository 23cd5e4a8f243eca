/*
 * Replaces the label of one node in the map-and-branch projection when a label-updated event
 * arrives, keeping every other node field. A missing projection or node only logs a warning. The
 * change is only staged on the passed context and is not saved here.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Shared;

namespace WelveLia.Projections.Handlers.Nodes;

/// <summary>
/// Handles NodeLabelUpdated events - updates DB2 node label
/// </summary>
public class NodeLabelUpdatedHandler : IDomainEventHandler<NodeLabelUpdated>
{
    private readonly ILogger<NodeLabelUpdatedHandler> _logger;

    public NodeLabelUpdatedHandler(ILogger<NodeLabelUpdatedHandler> logger)
    {
        _logger = logger;
    }

    public async Task HandleAsync(
        NodeLabelUpdated e,
        PSDatabaseContext db,
        CancellationToken ct = default)
    {
        // DB2: MapProjection.Nodes - updates Data.Label in JSONB
        var mapCanvas = await db.MapProjections
            .GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);

        if (mapCanvas != null)
        {
            // Nodes are matched by id, and the first match is the one replaced.
            var idx = mapCanvas.Nodes.FindIndex(n => n.Id == e.NodeId);
            if (idx != -1)
            {
                var existing = mapCanvas.Nodes[idx];
                var updated = existing with
                {
                    Data = existing.Data with
                    {
                        Label = e.NewLabel
                    }
                };

                // The updated node goes into a copy of the list, and the copy is assigned back, so
                // the projection gets a new collection rather than an in-place edit. LastUpdatedAt
                // moves to the event time only when a node was changed.
                var list = mapCanvas.Nodes.ToList();
                list[idx] = updated;
                mapCanvas.Nodes = list;
                mapCanvas.LastUpdatedAt = e.Timestamp;

                _logger.LogDebug("Updated node label in MapProjection for Node {NodeId}", e.NodeId);
            }
            else
            {
                _logger.LogWarning(
                    "Node not found in projection for NodeLabelUpdated: Map={MapId}, Branch={BranchId}, Node={NodeId}",
                    e.AggregateId, e.BranchId, e.NodeId);
            }
        }
        else
        {
            _logger.LogWarning(
                "MapProjection not found for NodeLabelUpdated: Map={MapId}, Branch={BranchId}",
                e.AggregateId, e.BranchId);
        }
    }
}

/*
 * Writes an object-source link, made of a data-set id and a row key, into one node of the
 * map-and-branch projection. It returns early with a warning if the projection or node is missing.
 * The change is only staged on the passed context and is not saved here.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Shared;

namespace WelveLia.Projections.Handlers.Nodes;

/// <summary>
/// Handles NodeLinkedToObjectSource events - updates node with object source linkage
/// </summary>
public class NodeLinkedToObjectSourceHandler : IDomainEventHandler<NodeLinkedToObjectSource>
{
    private readonly ILogger<NodeLinkedToObjectSourceHandler> _logger;

    public NodeLinkedToObjectSourceHandler(ILogger<NodeLinkedToObjectSourceHandler> logger)
    {
        _logger = logger;
    }

    public async Task HandleAsync(
        NodeLinkedToObjectSource e,
        PSDatabaseContext db,
        CancellationToken ct = default)
    {
        var mapCanvas = await db.MapProjections
            .GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);

        if (mapCanvas == null)
        {
            _logger.LogWarning(
                "MapProjection not found for NodeLinkedToObjectSource: Map={MapId}, Branch={BranchId}",
                e.AggregateId, e.BranchId);
            return;
        }

        var nodeIndex = mapCanvas.Nodes.FindIndex(node => node.Id == e.NodeId);
        if (nodeIndex == -1)
        {
            _logger.LogWarning(
                "Node not found in projection for NodeLinkedToObjectSource: Map={MapId}, Branch={BranchId}, Node={NodeId}",
                e.AggregateId, e.BranchId, e.NodeId);
            return;
        }

        // Both fields are overwritten unconditionally, so a null DataSetId or RowKey in the event
        // clears an existing link. When the node is first added, by contrast, they are set only if
        // a data-set id is present.
        var existing = mapCanvas.Nodes[nodeIndex];
        var updated = existing with
        {
            Data = existing.Data with
            {
                ObjectSourceDataSetId = e.DataSetId,
                ObjectSourceRowKey = e.RowKey
            }
        };

        // Replacing the node in a copied list and assigning it back gives the projection a new
        // collection instead of mutating the old one.
        var list = mapCanvas.Nodes.ToList();

        list[nodeIndex] = updated;
        mapCanvas.Nodes = list;
        mapCanvas.LastUpdatedAt = e.Timestamp;

        _logger.LogDebug(
            "Linked node {NodeId} to object source {DataSetId} in MapProjection",
            e.NodeId, e.DataSetId);
    }
}

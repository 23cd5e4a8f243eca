/*
 * Applies a NodeStyleUpdated event to the map projection for the event's map and branch by
 * replacing one node's record. The node is found by id, and a new MapNodeStyleDto and
 * NodeStylingDto are built from the event's style. A copy of the node carrying both is written
 * into a fresh Nodes list, and the event timestamp is recorded. If either the projection or the
 * node is missing, a warning is logged and nothing changes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Events.Callouts;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Projections.Models;
using WelveLia.Projections.Models.Properties;

namespace WelveLia.Projections.Handlers.Nodes;

public class NodeStyleUpdatedHandler : IDomainEventHandler<NodeStyleUpdated>
{
    private readonly ILogger<NodeStyleUpdatedHandler> _logger;

    public NodeStyleUpdatedHandler(ILogger<NodeStyleUpdatedHandler> logger)
    {
        _logger = logger;
    }

    public async Task HandleAsync(NodeStyleUpdated e, PSDatabaseContext db, CancellationToken ct = default)
    {
        var mapCanvas = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);

        if (mapCanvas is not null)
        {
            var currentNode = mapCanvas.Nodes.FirstOrDefault(n => n.Id == e.NodeId);

            if (currentNode is not null)
            {
                // Build new style - handle Width/Height properly
                var newStyle = new MapNodeStyleDto
                {
                    TextColor = e.NewStyle.TextColor,
                    FillColor = e.NewStyle.FillColor,
                    BorderDashed = e.NewStyle.BorderDashed,
                    BorderColor = e.NewStyle.BorderColor,
                    FontSize = e.NewStyle.FontSize,
                    FontBold = e.NewStyle.FontBold,
                    FontItalic = e.NewStyle.FontItalic,
                    FontUnderline = e.NewStyle.FontUnderline,
                    FontStrikethrough = e.NewStyle.FontStrikethrough,
                    Width = currentNode.Width,
                    Height = currentNode.Height
                };

                // newStyle keeps the node's current Width and Height, so a style event never
                // resizes the node: a node at 120 by 60 stays 120 by 60 whatever font size the
                // event carries. The node is a record, so `with` produces a copy and leaves
                // currentNode untouched.
                var updatedNode = currentNode with
                {
                    Style = newStyle
                };

                // Update node styling data
                var updatedData = currentNode.Data with
                {
                    LabelPlacement = e.NewStyle.LabelPlacement ?? currentNode.Data.LabelPlacement,
                    Styling = new NodeStylingDto
                    {
                        TextColor = e.NewStyle.TextColor,
                        FillColor = e.NewStyle.FillColor,
                        BorderColor = e.NewStyle.BorderColor,
                        BorderDashed = e.NewStyle.BorderDashed,
                        FontSize = e.NewStyle.FontSize,
                        FontBold = e.NewStyle.FontBold,
                        FontItalic = e.NewStyle.FontItalic,
                        FontUnderline = e.NewStyle.FontUnderline,
                        FontStrikethrough = e.NewStyle.FontStrikethrough
                    }
                };
                // The Data copy built above replaces Styling wholesale with the event's values.
                // LabelPlacement falls back to the node's existing value when the event sends
                // null, so an event with LabelPlacement null and FontBold true changes boldness
                // but leaves the label where it was. Every other Data field carries over unchanged
                // through `with`.
                updatedNode = updatedNode with { Data = updatedData };

                // The node was already found above, so this lookup only locates the slot to
                // overwrite. The -1 guard leaves the projection untouched if no index matches.
                var nodeIndex = mapCanvas.Nodes.FindIndex(n => n.Id == e.NodeId);
                if (nodeIndex != -1)
                {
                    var updatedNodes = mapCanvas.Nodes.ToList();
                    updatedNodes[nodeIndex] = updatedNode;
                    // A new list is built and assigned rather than writing into the existing Nodes
                    // list, so the property receives a different list instance holding the
                    // replaced node.
                    mapCanvas.Nodes = updatedNodes;
                    // The timestamp comes from the event rather than the current time, so applying
                    // the same event again yields the same LastUpdatedAt.
                    mapCanvas.LastUpdatedAt = e.Timestamp;

                    _logger.LogDebug(
                        "Updated node style in MapProjection for Node {NodeId}",
                        e.NodeId);
                }
            }
            else
            {
                // A missing node is only logged; the projection keeps its previous nodes and
                // LastUpdatedAt.
                _logger.LogWarning(
                    "Node not found in projection for NodeStyleUpdated: Map={MapId}, Branch={BranchId}, Node={NodeId}",
                    e.AggregateId, e.BranchId, e.NodeId);
            }
        }
        else
        {
            _logger.LogWarning(
                "MapProjection not found for NodeStyleUpdated: Map={MapId}, Branch={BranchId}",
                e.AggregateId, e.BranchId);
        }
    }
}

/*
 * Applies a NodeTypeChanged event to the map projection for its map and branch in two steps. First
 * the node's Type is replaced in a copied Nodes list and the event timestamp is recorded. Then,
 * whether or not the node was found, callouts whose parent is that node have their selected
 * property ids narrowed to the property templates that exist for the new node type at the map's
 * level. That narrowing needs two read-only queries, against Maps and NodeTemplates. A missing
 * projection logs a warning and skips both steps.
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

public class NodeTypeChangedHandler : IDomainEventHandler<NodeTypeChanged>
{
    private readonly ILogger<NodeTypeChangedHandler> _logger;

    public NodeTypeChangedHandler(ILogger<NodeTypeChangedHandler> logger)
    {
        _logger = logger;
    }

    public async Task HandleAsync(NodeTypeChanged e, PSDatabaseContext db, CancellationToken ct = default)
    {
        _logger.LogInformation(
            "Projecting NodeTypeChanged: Map={MapId}, Branch={BranchId}, Node={NodeId}",
            e.AggregateId, e.BranchId, e.NodeId);

        var mapCanvas = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);

        if (mapCanvas is not null)
        {
            var currentNode = mapCanvas.Nodes.FirstOrDefault(n => n.Id == e.NodeId);

            if (currentNode is not null)
            {
                // Only Type changes; the record copy keeps the node's style, data and size as they
                // were.
                var updatedNode = currentNode with { Type = e.NewNodeType };
                var nodeIndex = mapCanvas.Nodes.FindIndex(n => n.Id == e.NodeId);
                if (nodeIndex != -1)
                {
                    // Same replace-by-index pattern as elsewhere: a copied list with the new node,
                    // assigned back to Nodes.
                    var updatedNodes = mapCanvas.Nodes.ToList();
                    updatedNodes[nodeIndex] = updatedNode;
                    mapCanvas.Nodes = updatedNodes;
                    mapCanvas.LastUpdatedAt = e.Timestamp;

                    _logger.LogDebug(
                        "Updated node type in MapProjection for Node {NodeId}",
                        e.NodeId);
                }
            }
            else
            {
                // A missing node is logged but does not return early, so the callout filtering
                // below still runs for callouts pointing at this node id.
                _logger.LogWarning(
                    "Node not found in projection for NodeTypeChanged: Map={MapId}, Branch={BranchId}, Node={NodeId}",
                    e.AggregateId, e.BranchId, e.NodeId);
            }

            // Filter callout selected props that no longer exist in the new node type template
            var calloutsForNode = mapCanvas.Callouts
                .Where(c => c.Data?.CalloutParentId == e.NodeId.ToString()
                         && c.Data.CalloutSelectedProps is { Count: > 0 })
                .ToList();

            // Callouts are matched by comparing CalloutParentId with the node id's string form,
            // and only those with at least one selected prop are kept. When none match, this block
            // is skipped and no queries run.
            if (calloutsForNode.Count > 0)
            {
                // Look up the valid property template IDs for the new node type
                var mapLevel = await db.Maps
                    .AsNoTracking()
                    .Where(m => m.Id == e.AggregateId)
                    .Select(m => m.Level)
                    .FirstOrDefaultAsync(ct);

                // mapLevel is the map's Level, or its type's default when no map row matches.
                // Templates must have that level number and a notation element whose Name equals
                // the new type, and each contributes its list of property template ids.
                var templates = await db.NodeTemplates
                    .AsNoTracking()
                    .Where(nt => nt.Level.LevelNumber == mapLevel
                              && nt.NotationElement != null
                              && nt.NotationElement.Name == e.NewNodeType)
                    .Select(nt => nt.PropertyTemplates.Select(pt => pt.Id).ToList())
                    .ToListAsync(ct);

                // Ids from all matching templates merge into one set. If no template matches, the
                // set is empty and every selected prop is dropped below.
                var validPropTemplateIds = templates
                    .SelectMany(ids => ids)
                    .ToHashSet();

                // The matched callouts are located in this copy by IndexOf, which compares the
                // callout records by value.
                var updatedCallouts = mapCanvas.Callouts.ToList();
                foreach (var callout in calloutsForNode)
                {
                    var filteredProps = callout.Data!.CalloutSelectedProps!
                        .Where(id => validPropTemplateIds.Contains(id))
                        .ToList();

                    var calloutIndex = updatedCallouts.IndexOf(callout);
                    if (calloutIndex != -1)
                    {
                        // Example: selected props [A, B, C] with valid set {B, D} becomes [B]. If
                        // nothing survives, the list is set to null rather than left empty, which
                        // keeps the callout out of the Count > 0 match on a later type change.
                        updatedCallouts[calloutIndex] = callout with
                        {
                            Data = callout.Data with
                            {
                                CalloutSelectedProps = filteredProps.Count > 0 ? filteredProps : null
                            }
                        };
                    }
                }

                mapCanvas.Callouts = updatedCallouts;

                _logger.LogDebug(
                    "Filtered callout props for Node {NodeId} on type change to {NewType}",
                    e.NodeId, e.NewNodeType);
            }
        }
        else
        {
            _logger.LogWarning(
                "MapProjection not found for NodeTypeChanged: Map={MapId}, Branch={BranchId}",
                e.AggregateId, e.BranchId);
        }
    }
}

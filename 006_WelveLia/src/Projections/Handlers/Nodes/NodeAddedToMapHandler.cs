/*
 * Projects a node-added event into read-side tables on the passed database context. It adds an
 * analytic property-value row for the node if none exists, and appends a mapped node DTO to the
 * projection for that map and branch. When the node references another map, it also records or
 * revives a reference edge. Node data is built in stages: mapping from the event, optional
 * label-placement and object-source overlays, then linked-map titles read from Maps. Changes are
 * only staged on the context; nothing here saves them.
 */
using Mapster;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Projections.Models;
using WelveLia.Projections.Models.Properties;
using WelveLia.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Projections.Handlers.Nodes;

/// <summary>
/// Handles NodeAddedToMap events - updates DB2 with node position/size
/// </summary>
public class NodeAddedToMapHandler(
    ILogger<NodeAddedToMapHandler> logger,
    IMapper mapper) : IDomainEventHandler<NodeAddedToMap>
{
    private readonly ILogger<NodeAddedToMapHandler> _logger = logger;
    private readonly IMapper _mapper = mapper;

    /// <summary>
    /// The edge step runs only when the node was actually appended. A repeated event for a node
    /// already in the projection therefore leaves the node list, LastUpdatedAt and the edge
    /// untouched.
    /// </summary>
    public async Task HandleAsync(
        NodeAddedToMap e,
        PSDatabaseContext db,
        CancellationToken ct = default)
    {
        _logger.LogInformation("Projecting NodeAddedToMap: Map={MapId}, Branch={BranchId}, Node={NodeId}",
            e.AggregateId, e.BranchId, e.NodeId);

        // This row is checked and staged before the projection lookup, so it is added even when no
        // projection exists. AnyAsync queries the database, so it does not see rows added to the
        // context but not yet saved.
        var moType = await db.AnalyticEffectivePropertyValues.AnyAsync(p => p.MapId == e.AggregateId && p.BranchId == e.BranchId &&
                                                            p.ElementId == e.NodeId, ct);
        if (!moType)
        {
            db.AnalyticEffectivePropertyValues.Add(new AnalyticEffectivePropertyValue(){   MapId = e.AggregateId,
                                                                                            BranchId = e.BranchId,
                                                                                            ElementId = e.NodeId,
                                                                                            ElementType = PropertyElementType.Node,
                                                                                            LastUpdatedAt = e.Timestamp,
            });
        }
        // Find projection
        var mapCanvas = await db.MapProjections
            .GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);

        if (mapCanvas != null)
        {
            // DB2: Add to Nodes list
            if (mapCanvas.Nodes.All(n => n.Id != e.NodeId))
            {
                // The overlays below replace mapped fields only when the event carries a value, so
                // a null LabelPlacement or ObjectSourceDataSetId keeps whatever the mapping
                // produced. ObjectSourceRowKey is copied only together with a present
                // ObjectSourceDataSetId.
                var nodeDto = _mapper.Map<MapNodeDto>(e);

                if (e.LabelPlacement.HasValue)
                {
                    nodeDto = nodeDto with
                    {
                        Data = nodeDto.Data with
                        {
                            LabelPlacement = e.LabelPlacement
                        }
                    };
                }

                if (e.ObjectSourceDataSetId.HasValue)
                {
                    nodeDto = nodeDto with
                    {
                        Data = nodeDto.Data with
                        {
                            ObjectSourceDataSetId = e.ObjectSourceDataSetId,
                            ObjectSourceRowKey = e.ObjectSourceRowKey
                        }
                    };
                }
                // Enrich node with linked map information (if nested or referenced)
                nodeDto = await EnrichNodeWithLinkedMapDataAsync(nodeDto, e, db, ct);

                // A new collection is assigned with the new node at the end, instead of adding to
                // the existing list in place.
                mapCanvas.Nodes = [.. mapCanvas.Nodes, nodeDto];
                mapCanvas.LastUpdatedAt = e.Timestamp;

                _logger.LogDebug("Added node {NodeId} to MapProjection.Nodes", e.NodeId);

                if (e.ReferencedMapId.HasValue)
                {
                    // Edges are matched on parent map, branch and referenced map. If none matches,
                    // one is created; otherwise the first match is revived by clearing IsDeleted
                    // and refreshing LastUpdatedAt, so re-adding a reference reuses that row.
                    var edge = await db.MapReferenceEdges.FirstOrDefaultAsync(x =>
                    x.ParentMapId == e.AggregateId &&
                    x.BranchId == e.BranchId &&
                    x.ReferencedMapId == e.ReferencedMapId.Value, ct);

                    if (edge == null)
                    {
                        db.MapReferenceEdges.Add(new MapReferenceEdge
                        {
                            Id = Guid.NewGuid(),
                            ParentMapId = e.AggregateId,
                            ReferencedMapId = e.ReferencedMapId.Value,
                            BranchId = e.BranchId,
                            LastUpdatedAt = e.Timestamp,
                            IsDeleted = false
                        });
                    }
                    else
                    {
                        // Ensure it's not marked as deleted if it's being re-added
                        edge.IsDeleted = false;
                        edge.LastUpdatedAt = e.Timestamp;
                        db.MapReferenceEdges.Update(edge);
                    }
                }
            }
        }
        else
        {
            _logger.LogWarning("MapProjection not found for Map={MapId}, Branch={BranchId}",
                e.AggregateId, e.BranchId);
        }
    }

    /// <summary>
    /// Returns the node unchanged unless the event names a nested or referenced map. Otherwise it
    /// reads both titles in one query and writes the ids, the titles and possibly a new label into
    /// the node data.
    /// </summary>
    private async Task<WelveLia.Application.DTOs.ProcessModeling.Map.MapNodeDto> EnrichNodeWithLinkedMapDataAsync(
        WelveLia.Application.DTOs.ProcessModeling.Map.MapNodeDto node,
        NodeAddedToMap e,
        PSDatabaseContext db,
        CancellationToken ct)
    {
        // Only enrich if this is a nested map or referenced map node
        if (e.NestedMapId == null && e.ReferencedMapId == null)
            return node;

        // Get the linked map titles in a single query
        var mapIds = new List<Guid>();
        if (e.NestedMapId.HasValue) mapIds.Add(e.NestedMapId.Value);
        if (e.ReferencedMapId.HasValue) mapIds.Add(e.ReferencedMapId.Value);

        // Soft-deleted or missing maps yield no entry, so their title stays null below, and a null
        // Title becomes an empty string. Example: live nested map N titled Sales and deleted
        // referenced map R give nestedMapTitle Sales and referencedMapTitle null.
        var linkedMapTitles = await db.Maps
            .AsNoTracking()
            .Where(m => mapIds.Contains(m.Id) && m.DeletedOn == null)
            .ToDictionaryAsync(m => m.Id, m => m.Title ?? string.Empty, ct);

        string? nestedMapTitle = null;
        string? referencedMapTitle = null;

        if (e.NestedMapId.HasValue)
        {
            if (linkedMapTitles.TryGetValue(e.NestedMapId.Value, out var title))
            {
                nestedMapTitle = title;
            }
        }

        if (e.ReferencedMapId.HasValue)
        {
            if (linkedMapTitles.TryGetValue(e.ReferencedMapId.Value, out var title))
            {
                // An empty string counts as found, so a referenced map with a null Title gives the
                // node an empty label.
                referencedMapTitle = title;
            }
        }

        // Use referenced map title as label if it's a reference map node
        var mapLabel = e.ReferencedMapId.HasValue && referencedMapTitle != null
            ? referencedMapTitle
            : node.Data?.Label;

        // Enrich node data with map information
        return node with
        {
            Data = node.Data with
            {
                Label = mapLabel,
                NestedMapId = e.NestedMapId,
                ReferencedMapId = e.ReferencedMapId,
                NestedMapTitle = nestedMapTitle,
                ReferencedMapTitle = referencedMapTitle
            }
        };
    }
}

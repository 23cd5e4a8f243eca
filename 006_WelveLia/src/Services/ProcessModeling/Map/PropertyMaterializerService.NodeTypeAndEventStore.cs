/*
 * Finds a node's type and recovers stored properties for one map branch, using the map projection
 * in `context` or the aggregate loaded through `aggregateLoader`.
 * `GetNodeTypeFromProjectionOrAggregateAsync` checks the projection first and falls back to the
 * aggregate when the node is not there or when `skipProjection` is true.
 * `RestorePropertiesFromEventStoreAsync` loads the aggregate, picks a node or connector by ID
 * according to the element type, and keeps only properties of type `T`. Both methods signal
 * "nothing found" by returning null rather than by throwing.
 */
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.ValueObjects;
using WelveLia.Projections.Helpers;
using WelveLia.Projections.Models;
using WelveLia.Projections.Models.Properties;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mapster;
using Microsoft.Extensions.Logging;

namespace WelveLia.Services.ProcessModeling.Map
{
    /// <summary>
    /// Service cho Property Materialization
    /// </summary>
    public partial class PropertyMaterializerService : IPropertyMaterializerService
    {
        /// <summary>
        /// Get node type từ projection hoặc từ aggregate (cho new map creation)
        /// </summary>
        public async Task<string?> GetNodeTypeFromProjectionOrAggregateAsync(
            Guid nodeId,
            Guid mapId,
            Guid branchId,
            CancellationToken ct,
            bool skipProjection = false)
        {
            // Thử lấy từ projection trước (skip if skipProjection=true for new map creation)
            if (!skipProjection)
            {
                // The lookup is keyed by map and branch; a null projection and a projection
                // without this node both fall through to the aggregate below.
                var mapProjection = await context.MapProjections.GetByMapAndBranchAsync(mapId, branchId, ct);
                var node = mapProjection?.Nodes.FirstOrDefault(n => n.Id == nodeId);
                // A node found in the projection ends the search here, so the aggregate is loaded
                // only when the projection cannot answer.
                if (node != null)
                {
                    return node.Type;
                }
            }

            // Nếu không có trong projection, lấy từ aggregate (cho new map creation)
            var aggregate = await aggregateLoader.LoadAsync(mapId, branchId, long.MaxValue, ct);
            // Returns null when the aggregate is null or none of its nodes has this `NodeId`.
            var aggregateNode = aggregate?.Nodes.FirstOrDefault(n => n.NodeId == nodeId);
            return aggregateNode?.Type;
        }

        // ==================== Private Helper Methods ====================

        /// <summary>
        /// Restore properties from Event Store (MapAggregate) instead of property tables.
        /// </summary>
        private async Task<List<T>?> RestorePropertiesFromEventStoreAsync<T>(
            Guid elementId,
            Guid mapId,
            Guid branchId,
            PropertyElementType elementType,
            CancellationToken ct) where T : PropertyStateBase
        {
            // An empty branch ID is rejected before any loading, with `ArgumentNullException`
            // rather than a null result.
            if (branchId == Guid.Empty)
                throw new ArgumentNullException(nameof(branchId), "BranchId is required to restore from Event Store");

            logger.LogInformation("Loading MapAggregate from Event Store for Map {MapId}, Branch {BranchId}, ElementType {ElementType}", 
                mapId, branchId, elementType);

            // Load MapAggregate from Event Store
            var aggregate = await aggregateLoader.LoadAsync(mapId, branchId, long.MaxValue, ct);
            
            // A missing aggregate is logged as a warning and reported as null, not as an
            // exception.
            if (aggregate == null)
            {
                logger.LogWarning("MapAggregate not found for Map {MapId}, Branch {BranchId}", mapId, branchId);
                return null;
            }

            // Find element (node/connector) by ID
            List<T>? properties = elementType switch
            {
                PropertyElementType.Node => aggregate.Nodes
                    .FirstOrDefault(n => n.NodeId == elementId)
                    ?.Properties?.OfType<T>().ToList(),
                PropertyElementType.Connector => aggregate.Connectors
                    .FirstOrDefault(c => c.ConnectorId == elementId)
                    ?.Properties?.OfType<T>().ToList(),
                _ => null
            };

            // A missing element, an unhandled element type, and an element with no properties of
            // type `T` all end here. For example, a connector whose properties are all of another
            // subtype yields an empty list from `OfType<T>()`, and that empty list is turned into
            // null. Callers therefore need only a null check.
            if (properties == null || properties.Count == 0)
            {
                logger.LogWarning("{ElementType} {ElementId} not found or has no properties in MapAggregate for Map {MapId}, Branch {BranchId}", 
                    elementType, elementId, mapId, branchId);
                return null;
            }

            logger.LogInformation("Successfully restored {Count} properties from Event Store for {ElementType} {ElementId}", 
                properties.Count, elementType, elementId);
            // The list is never empty at this point.
            return properties;
        }
    }
}

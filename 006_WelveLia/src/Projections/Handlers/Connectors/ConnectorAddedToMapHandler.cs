/*
 * Projects a connector-added event into the read model for one map and branch. The handler stages
 * changes on the supplied database context and does not save them. It first makes sure an analytic
 * effective-property row exists for the connector, then appends a mapped connector DTO to the map
 * projection's connector collection. Both steps check for an existing entry first, so handling the
 * same event twice adds neither a second row nor a second connector.
 */
using MapsterMapper;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Events.Connectors;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using Microsoft.EntityFrameworkCore;
using WelveLia.Projections.Models.Properties;

namespace WelveLia.Projections.Handlers.Connectors;

public class ConnectorAddedToMapHandler(
    ILogger<ConnectorAddedToMapHandler> logger,
    IMapper mapper
) : IDomainEventHandler<ConnectorAddedToMap>
{
    public async Task HandleAsync(ConnectorAddedToMap e, PSDatabaseContext db, CancellationToken ct = default)
    {
        logger.LogInformation(
            "Projecting ConnectorAddedToMap: Map={MapId}, Branch={BranchId}, Connector={ConnectorId}",
            e.AggregateId, e.BranchId, e.ConnectorId);

        // 1. Ensure EffectivePropertyValue exists for analytic defaults
        var existingEffective = await db.AnalyticEffectivePropertyValues
            .AnyAsync(p => p.MapId == e.AggregateId && p.BranchId == e.BranchId && p.ElementId == e.ConnectorId, ct);

        // The row is created only when no stored row matches the same map, branch and connector
        // id. Repeated events for one connector therefore leave a single row.
        if (!existingEffective)
        {
            // Only identifying fields, the connector element type and the event timestamp are set
            // here.
            db.AnalyticEffectivePropertyValues.Add(new AnalyticEffectivePropertyValue
            {
                MapId = e.AggregateId,
                BranchId = e.BranchId,
                ElementId = e.ConnectorId,
                ElementType = PropertyElementType.Connector,
                LastUpdatedAt = e.Timestamp
            });
        }

        // 2. Update MapProjection.Connectors
        var mapProjection = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);
        if (mapProjection is not null)
        {
            // If a connector with this id is already present, the projection is left untouched,
            // including its LastUpdatedAt.
            if (!mapProjection.Connectors.Any(c => c.Id == e.ConnectorId))
            {
                var connectorDto = mapper.Map<MapConnectorDto>(e);
                // A new list is built and assigned instead of adding to the existing collection in
                // place. For example, two stored connectors become a fresh three-item list with
                // the new DTO last.
                mapProjection.Connectors = mapProjection.Connectors
                    .Concat(new[] { connectorDto })
                    .ToList();
                mapProjection.LastUpdatedAt = e.Timestamp;

                logger.LogDebug("Added connector {ConnectorId} to MapProjection.Connectors",
                    e.ConnectorId);
            }
        }
        else
        {
            // A missing projection is only logged. The analytic row staged above is still kept on
            // the context.
            logger.LogWarning(
                "MapProjection not found for Map={MapId}, Branch={BranchId} during ConnectorAddedToMap.",
                e.AggregateId, e.BranchId);
        }
    }
}

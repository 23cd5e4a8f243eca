/*
 * Removes a property from a connector in two read models when a PropertyRemovedFromConnector event
 * is projected. HandleAsync first deletes every matching entry from the connector's effective
 * property values and marks that record modified. It then finds the map branch's graph projection
 * and strips the property from the connector's Data.Properties, replacing the connector with a
 * record copy. The two steps are independent: a missing properties record only logs a warning, and
 * the graph update still runs. The changes stay tracked on db until the caller saves it.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Events.Connectors;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Projections.Models;

namespace WelveLia.Projections.Handlers.Connectors;

/// <summary>
/// Handles PropertyRemovedFromConnector event to update Connector properties in graph projection.
/// </summary>
public class PropertyRemovedFromConnectorHandler : IDomainEventHandler<PropertyRemovedFromConnector>
{
    private readonly ILogger<PropertyRemovedFromConnectorHandler> _logger;

    public PropertyRemovedFromConnectorHandler(ILogger<PropertyRemovedFromConnectorHandler> logger)
    {
        _logger = logger;
    }

    public async Task HandleAsync(PropertyRemovedFromConnector e, PSDatabaseContext db, CancellationToken ct = default)
    {
        // 1. Update properties projection
        var propertiesProjection = await db.AnalyticEffectivePropertyValues
            .GetByElementAsync(e.AggregateId, e.BranchId, e.ConnectorId, ct);

        if (propertiesProjection != null)
        {
            // RemoveAll drops every entry with this PropertyId and returns how many it removed.
            // Zero means the property was not there, which only logs a warning; the record is
            // marked modified only when something was removed.
            var removedCount = propertiesProjection.Properties.RemoveAll(p => p.PropertyId == e.PropertyId);
            if (removedCount > 0)
            {
                propertiesProjection.LastUpdatedAt = e.Timestamp;
                db.MarkPropertiesModified(propertiesProjection);
                _logger.LogDebug("Removed property {PropertyId} from connector {ConnectorId}",
                    e.PropertyId, e.ConnectorId);
            }
            else
            {
                _logger.LogWarning("Property {PropertyId} not found on connector {ConnectorId}",
                    e.PropertyId, e.ConnectorId);
            }
        }
        else
        {
            _logger.LogWarning("ConnectorPropertiesProjection not found for connector {ConnectorId} in Map={MapId}, Branch={BranchId}",
                e.ConnectorId, e.AggregateId, e.BranchId);
        }

        // 2. Update Connector in MapProjection.Connectors list
        var graphProjection = await db.MapProjections
            .GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);
        
        if (graphProjection != null)
        {
            var index = graphProjection.Connectors.FindIndex(c => c.Id == e.ConnectorId);
            // A missing graph projection or connector is skipped with no log, unlike the
            // properties step above.
            if (index != -1)
            {
                var connector = graphProjection.Connectors[index];
                // A connector with null Properties is treated as an empty list, so RemoveAll finds
                // nothing and the connector is left untouched. Matching here is on the DTO's Id,
                // while the properties record above matches on PropertyId.
                var properties = connector.Data.Properties?.ToList() ?? new List<MapElementPropertyDto>();
                var removedCount = properties.RemoveAll(p => p.Id == e.PropertyId);
                
                if (removedCount > 0)
                {
                    // The connector is replaced inside the existing Connectors list instead of
                    // assigning a new list, so the Connectors property is flagged modified below
                    // to make EF Core include it in the next update.
                    graphProjection.Connectors[index] = connector with
                    {
                        Data = connector.Data with { Properties = properties }
                    };
                    graphProjection.LastUpdatedAt = e.Timestamp;
                    db.Entry(graphProjection)
                        .Property(p => p.Connectors)
                        .IsModified = true;
                }
            }
        }
    }
}

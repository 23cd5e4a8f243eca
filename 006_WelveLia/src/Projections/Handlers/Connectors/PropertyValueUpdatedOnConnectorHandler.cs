/*
 * Sets a new value for a connector property in two read models when a
 * PropertyValueUpdatedOnConnector event is projected. HandleAsync first writes the value onto the
 * matching entry of the connector's effective property values. It then finds the map branch's
 * graph projection and replaces the connector with a record copy whose Data.Properties carry the
 * new value. Each step runs regardless of what the other finds, and only the properties step logs
 * when its record or property is missing. Nothing here saves db.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Events.Connectors;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Projections.Models;

namespace WelveLia.Projections.Handlers.Connectors;

/// <summary>
/// Handles PropertyValueUpdatedOnConnector event to update Connector property value in graph projection.
/// </summary>
public class PropertyValueUpdatedOnConnectorHandler : IDomainEventHandler<PropertyValueUpdatedOnConnector>
{
    private readonly ILogger<PropertyValueUpdatedOnConnectorHandler> _logger;

    public PropertyValueUpdatedOnConnectorHandler(ILogger<PropertyValueUpdatedOnConnectorHandler> logger)
    {
        _logger = logger;
    }

    public async Task HandleAsync(PropertyValueUpdatedOnConnector e, PSDatabaseContext db, CancellationToken ct = default)
    {
        // 1. Update properties projection
        var propertiesProjection = await db.AnalyticEffectivePropertyValues
            .GetByElementAsync(e.AggregateId, e.BranchId, e.ConnectorId, ct);

        if (propertiesProjection != null)
        {
            // FindIndex stops at the first entry with this PropertyId, so only that entry is
            // updated; an index of -1 means the property is absent and only produces a warning.
            var index = propertiesProjection.Properties.FindIndex(p => p.PropertyId == e.PropertyId);
            if (index != -1)
            {
                // The entry's Value is set on the existing object rather than on a copy. The whole
                // record then gets the event's timestamp and is passed to MarkPropertiesModified.
                propertiesProjection.Properties[index].Value = e.NewValue;
                propertiesProjection.LastUpdatedAt = e.Timestamp;
                db.MarkPropertiesModified(propertiesProjection);
                _logger.LogDebug("Updated property {PropertyId} value on connector {ConnectorId}",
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
            // A missing graph projection or connector is passed over without any log message.
            if (index != -1)
            {
                var connector = graphProjection.Connectors[index];
                // Null Properties becomes an empty copy, so propIndex is -1 and nothing is
                // written. Working on a copy leaves the connector's own list as it was until the
                // new connector record replaces it.
                var properties = connector.Data.Properties?.ToList() ?? new List<MapElementPropertyDto>();
                var propIndex = properties.FindIndex(p => p.Id == e.PropertyId);
                
                if (propIndex != -1)
                {
                    // Property DTOs are records, so the new value goes into a copy. For example, a
                    // match at propIndex 2 is replaced at index 2 by a copy that differs only in
                    // Value, and the connector and its Data are then copied around the new list.
                    properties[propIndex] = properties[propIndex] with { Value = e.NewValue };
                    graphProjection.Connectors[index] = connector with
                    {
                        Data = connector.Data with { Properties = properties }
                    };
                    graphProjection.LastUpdatedAt = e.Timestamp;
                    // Marking Connectors modified makes EF Core include that property in the next
                    // update, because the list object is the same one that was loaded and only an
                    // element inside it was replaced.
                    db.Entry(graphProjection)
                        .Property(p => p.Connectors)
                        .IsModified = true;
                }
            }
        }
    }
}

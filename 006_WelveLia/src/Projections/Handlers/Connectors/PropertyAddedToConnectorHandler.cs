using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Events.Connectors;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Projections.Models.Properties;

namespace WelveLia.Projections.Handlers.Connectors;

/// <summary>
/// Handler for PropertyAddedToConnector event.
/// Updates AnalyticEffectivePropertyValue read model and MapProjection with the new property.
/// </summary>
public class PropertyAddedToConnectorHandler : IDomainEventHandler<PropertyAddedToConnector>
{
    private readonly ILogger<PropertyAddedToConnectorHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="PropertyAddedToConnectorHandler"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    public PropertyAddedToConnectorHandler(ILogger<PropertyAddedToConnectorHandler> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task HandleAsync(
        PropertyAddedToConnector e,
        PSDatabaseContext db,
        CancellationToken ct = default)
    {
        // Upsert AnalyticEffectivePropertyValue read model
        var propertyValues = await db.AnalyticEffectivePropertyValues
        .GetOrCreateForElementAsync(
            e.AggregateId,
            e.BranchId,
            e.ConnectorId,
            PropertyElementType.Connector,
            e.Timestamp,
            ct);

        // Check if property with same ID already exists
        if (propertyValues.Properties.Any(p => p.PropertyId == e.PropertyId))
        {
            // A duplicate id leaves the stored value unchanged and only warns. The map projection
            // below is still processed, with its own separate duplicate check.
            _logger.LogWarning("Property {PropertyId} already exists on connector {ConnectorId}", e.PropertyId, e.ConnectorId);
        }
        else
        {
            // Add to props collection
            var newProp = new ConnectorPropertyState(e.PropertyId, e.PropertyTemplateId, e.Value);
            propertyValues.Properties.Add(newProp);

            propertyValues.LastUpdatedAt = e.Timestamp;
            // Properties was changed in place by Add, not reassigned, so the collection is flagged
            // as modified here.
            db.MarkPropertiesModified(propertyValues);

            _logger.LogDebug("Added property {PropertyId} to connector {ConnectorId}", e.PropertyId, e.ConnectorId);
        }

        // Also update MapProjection.Connectors properties JSONB
        var mapProjection = await db.MapProjections
            .GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);
        
        // The two read models are updated independently. A missing projection or connector here
        // only warns and does not undo the property added above.
        if (mapProjection is not null)
        {
            // Find and update the connector in the list (DTO is record, so we need with expression)
            var connectorIndex = mapProjection.Connectors.FindIndex(c => c.Id == e.ConnectorId);
            if (connectorIndex != -1)
            {
                var connector = mapProjection.Connectors[connectorIndex];
                // Null Properties counts as empty. ToList copies the list, so the stored connector
                // is untouched until the new record replaces it. If the id is already present,
                // nothing changes and, unlike above, no warning is logged.
                var currentProperties = connector.Data.Properties?.ToList() ?? new List<MapElementPropertyDto>();
                
                // Check if property with same ID already exists
                if (currentProperties.All(p => p.Id != e.PropertyId))
                {
                    currentProperties.Add(new MapElementPropertyDto(
                        e.PropertyId,
                        e.PropertyTemplateId,
                        e.Value));

                    // Create new connector DTO with updated data (records are immutable)
                    mapProjection.Connectors[connectorIndex] = connector with 
                    { 
                        Data = connector.Data with { Properties = currentProperties } 
                    };
                    
                    // Only updated when the property was actually added.
                    mapProjection.LastUpdatedAt = e.Timestamp;
                    // The connector is replaced by index inside the same list, so Connectors keeps
                    // its reference. Flagging the property makes EF Core include it in the update.
                    db.Entry(mapProjection).Property(p => p.Connectors).IsModified = true;
                }
            }
            else
            {
                _logger.LogWarning("Connector {ConnectorId} not found in MapProjection.Connectors for Map={MapId}, Branch={BranchId}. Total connectors in projection: {Count}", 
                    e.ConnectorId, e.AggregateId, e.BranchId, mapProjection.Connectors.Count);
            }
        }
        else
        {
            _logger.LogWarning("MapProjection not found for Map={MapId}, Branch={BranchId}", 
                e.AggregateId, e.BranchId);
        }
    }
}

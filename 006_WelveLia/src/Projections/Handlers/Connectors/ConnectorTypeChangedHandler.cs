/*
 * Applies a connector type change to the MapProjection read model for the event's map and branch.
 * The new type is passed to ConnectionTypeToMarkersResolver, whose result supplies the edge type,
 * start and end markers, line style and middle marker. The start and end markers are written both
 * on the connector and inside its Data. The rebuilt connector replaces the old one in a copied
 * list, which is then assigned back to the projection. Nothing is saved here, and a missing
 * projection or connector only produces a warning.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Events.Connectors;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Shared.Helpers;

namespace WelveLia.Projections.Handlers.Connectors;

/// <summary>
/// Handler for ConnectorTypeChanged event.
/// Updates connector type and related visual properties (markers, line style) in MapProjection.
/// </summary>
public class ConnectorTypeChangedHandler : IDomainEventHandler<ConnectorTypeChanged>
{
    private readonly ILogger<ConnectorTypeChangedHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectorTypeChangedHandler"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    public ConnectorTypeChangedHandler(ILogger<ConnectorTypeChangedHandler> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task HandleAsync(
        ConnectorTypeChanged e,
        PSDatabaseContext db,
        CancellationToken ct = default)
    {
        // Update MapProjection read model
        var mapProjection = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);
        if (mapProjection is not null)
        {
            // Working on a copy keeps the projection's current list unchanged until the finished
            // copy is assigned at the end. If the connector is not found, nothing is assigned.
            var updatedConnectors = mapProjection.Connectors.ToList();
            var connector = updatedConnectors.FirstOrDefault(c => c.Id == e.ConnectorId);
            
            // Unlike the style handler, this path always overwrites Type from the resolver, with
            // no fallback to the connector's existing value.
            if (connector is not null)
            {
                // Get new visual properties from connection type
                var visualProps = ConnectionTypeToMarkersResolver.GetVisualPropertiesFromConnectionType(e.NewConnectorType);
                
                // Update connector with new type and visual properties
                var updatedConnector = connector with
                {
                    Type = visualProps.EdgeType,
                    MarkerStart = visualProps.MarkerStart,
                    MarkerEnd = visualProps.MarkerEnd,
                    Data = connector.Data with
                    {
                        LineStyle = visualProps.LineStyle,
                        MarkerMiddle = visualProps.MarkerMiddle,
                        ConnectionType = e.NewConnectorType,
                        // Update style markers to match new type
                        MarkerStart = visualProps.MarkerStart,
                        MarkerEnd = visualProps.MarkerEnd
                    }
                };
                
                // Update in list
                var index = updatedConnectors.IndexOf(connector);
                // IndexOf compares records by value and returns the first equal element. Because
                // connector was taken from this same list, a valid index is found.
                updatedConnectors[index] = updatedConnector;
                
                mapProjection.Connectors = updatedConnectors;
                // Stamped with the event time rather than the clock, so a replay reproduces the
                // same value.
                mapProjection.LastUpdatedAt = e.Timestamp;

                _logger.LogDebug("Updated connector {ConnectorId} type to {NewType}, MarkerStart={MarkerStart}, MarkerEnd={MarkerEnd}, LineStyle={LineStyle}", 
                    e.ConnectorId, e.NewConnectorType, visualProps.MarkerStart, visualProps.MarkerEnd, visualProps.LineStyle);
            }
            else
            {
                _logger.LogWarning("Connector not found in projection for ConnectorTypeChanged: Map={MapId}, Branch={BranchId}, Connector={ConnectorId}",
                    e.AggregateId, e.BranchId, e.ConnectorId);
            }
        }
        else
        {
            _logger.LogWarning("MapProjection not found for ConnectorTypeChanged: Map={MapId}, Branch={BranchId}",
                e.AggregateId, e.BranchId);
        }
    }
}

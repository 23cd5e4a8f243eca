/*
 * Clears the middle marker of one connector in the MapProjection read model. It uses the same
 * early-return checks for a missing projection or connector as the marker-added path. The
 * connector's Data.MarkerMiddle is set to an empty string, and the rebuilt connector replaces the
 * original in a copied list that is assigned back. The method does not save.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Events.Connectors;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;

namespace WelveLia.Projections.Handlers.Connectors;

/// <summary>
/// Handler for MarkerRemovedFromConnector event.
/// Clears MarkerMiddle.
/// </summary>
public class MarkerRemovedFromConnectorHandler : IDomainEventHandler<MarkerRemovedFromConnector>
{
    private readonly ILogger<MarkerRemovedFromConnectorHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="MarkerRemovedFromConnectorHandler"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    public MarkerRemovedFromConnectorHandler(ILogger<MarkerRemovedFromConnectorHandler> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task HandleAsync(
        MarkerRemovedFromConnector e,
        PSDatabaseContext db,
        CancellationToken ct = default)
    {
        var mapProjection = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);
        if (mapProjection is null)
        {
            _logger.LogWarning("MapProjection not found for MarkerRemovedFromConnector: Map={MapId}, Branch={BranchId}",
                e.AggregateId, e.BranchId);
            return;
        }

        var updatedConnectors = mapProjection.Connectors.ToList();
        var connector = updatedConnectors.FirstOrDefault(c => c.Id == e.ConnectorId);
        if (connector is null)
        {
            _logger.LogWarning("Connector not found in projection for MarkerRemovedFromConnector: Map={MapId}, Branch={BranchId}, Connector={ConnectorId}",
                e.AggregateId, e.BranchId, e.ConnectorId);
            return;
        }

        // The marker named in the event is not compared with the stored one. Whatever middle
        // marker is present gets cleared, and e.Marker appears only in the debug log.
        var updatedConnector = connector with
        {
            Data = connector.Data with
            {
                MarkerMiddle = string.Empty
            }
        };

        var index = updatedConnectors.IndexOf(connector);
        updatedConnectors[index] = updatedConnector;
        // Assigning the copied list gives Connectors a new instance instead of editing the
        // original list in place.
        mapProjection.Connectors = updatedConnectors;
        mapProjection.LastUpdatedAt = e.Timestamp;

        _logger.LogDebug("Removed marker {Marker} from connector {ConnectorId}", e.Marker, e.ConnectorId);
    }
}

/*
 * Records a middle marker on one connector in the MapProjection read model. Guard clauses return
 * early with a warning when the projection or the connector is missing. The event's marker enum is
 * then mapped to a marker definition id and stored in the connector's Data.MarkerMiddle. The
 * rebuilt connector is swapped into a copied list that is assigned back to the projection; nothing
 * is saved here.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Events.Connectors;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;

namespace WelveLia.Projections.Handlers.Connectors;

/// <summary>
/// Handler for MarkerAddedToConnector event.
/// Updates MarkerMiddle to marker definition id (init/reply).
/// </summary>
public class MarkerAddedToConnectorHandler : IDomainEventHandler<MarkerAddedToConnector>
{
    private readonly ILogger<MarkerAddedToConnectorHandler> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="MarkerAddedToConnectorHandler"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    public MarkerAddedToConnectorHandler(ILogger<MarkerAddedToConnectorHandler> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task HandleAsync(
        MarkerAddedToConnector e,
        PSDatabaseContext db,
        CancellationToken ct = default)
    {
        var mapProjection = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);
        if (mapProjection is null)
        {
            _logger.LogWarning("MapProjection not found for MarkerAddedToConnector: Map={MapId}, Branch={BranchId}",
                e.AggregateId, e.BranchId);
            return;
        }

        // Edits happen on a copy, so any early exit below leaves the projection's own list
        // untouched.
        var updatedConnectors = mapProjection.Connectors.ToList();
        var connector = updatedConnectors.FirstOrDefault(c => c.Id == e.ConnectorId);
        if (connector is null)
        {
            _logger.LogWarning("Connector not found in projection for MarkerAddedToConnector: Map={MapId}, Branch={BranchId}, Connector={ConnectorId}",
                e.AggregateId, e.BranchId, e.ConnectorId);
            return;
        }

        // Only MessageInitiating and MessageReply are mapped, to "messageInitiating" and
        // "messageReply". Any other value throws here, before the copied list is assigned, so an
        // unknown marker leaves the projection as loaded.
        var markerDefinitionId = e.Marker switch
        {
            WelveLia.Domain.ProcessModeling.Enums.ConnectorMarkerType.MessageInitiating => "messageInitiating",
            WelveLia.Domain.ProcessModeling.Enums.ConnectorMarkerType.MessageReply => "messageReply",
            _ => throw new ArgumentOutOfRangeException(nameof(e.Marker), e.Marker, null)
        };

        // Update the marker in the connector data
        var updatedConnector = connector with
        {
            Data = connector.Data with
            {
                MarkerMiddle = markerDefinitionId
            }
        };

        // Record value equality lets IndexOf find the connector that was taken from this same
        // list.
        var index = updatedConnectors.IndexOf(connector);
        updatedConnectors[index] = updatedConnector;
        mapProjection.Connectors = updatedConnectors;
        // The event's own timestamp is used, so replaying the event gives the same LastUpdatedAt.
        mapProjection.LastUpdatedAt = e.Timestamp;

        _logger.LogDebug("Added marker {Marker} to connector {ConnectorId}", e.Marker, e.ConnectorId);
    }
}

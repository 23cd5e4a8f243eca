/*
 * Replaces a connector's label in the map projection, leaving every other field of the connector
 * as it was. The connector is located by id, copied with a `with` expression and written back at
 * the same index in a new list. If either the projection or the connector is missing, nothing is
 * changed or logged.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Events.Connectors;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Application.DTOs.ProcessModeling.Map;

namespace WelveLia.Projections.Handlers.Connectors;

public class ConnectorLabelUpdatedHandler(
    ILogger<ConnectorLabelUpdatedHandler> logger
) : IDomainEventHandler<ConnectorLabelUpdated>
{
    public async Task HandleAsync(ConnectorLabelUpdated e, PSDatabaseContext db, CancellationToken ct = default)
    {
        var mapProjection = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);
        if (mapProjection is not null)
        {
            var index = mapProjection.Connectors.FindIndex(c => c.Id == e.ConnectorId);
            if (index != -1)
            {
                var connector = mapProjection.Connectors[index];
                // A null label is stored as an empty string, so the projection never holds a null
                // label.
                var updatedConnector = connector with { Label = e.NewLabel ?? string.Empty };

                // Copying to a new list before replacing the element gives the projection a new
                // Connectors value and keeps the connector order.
                var connectors = mapProjection.Connectors.ToList();
                connectors[index] = updatedConnector;
                mapProjection.Connectors = connectors;

                mapProjection.LastUpdatedAt = e.Timestamp;

                logger.LogDebug("Updated connector label in MapProjection for Connector {ConnectorId}",
                    e.ConnectorId);
            }
        }
    }
}

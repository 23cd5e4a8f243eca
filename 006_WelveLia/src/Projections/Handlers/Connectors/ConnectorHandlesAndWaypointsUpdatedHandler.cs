/*
 * Applies a connector's new waypoints and source and target anchors to the cached connector in the
 * map projection. It finds the connector by id and rebuilds its Data with record `with` copies
 * rather than mutating it. It then swaps the copy into a new list at the same position. If either
 * the projection or the connector is missing, it returns without logging.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Events.Connectors;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;

namespace WelveLia.Projections.Handlers.Connectors;

public class ConnectorHandlesAndWaypointsUpdatedHandler(
    ILogger<ConnectorHandlesAndWaypointsUpdatedHandler> logger
) : IDomainEventHandler<ConnectorHandlesAndWaypointsUpdated>
{
    public async Task HandleAsync(ConnectorHandlesAndWaypointsUpdated e, PSDatabaseContext db, CancellationToken ct = default)
    {
        var mapProjection = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);
        if (mapProjection is not null)
        {
            var connector = mapProjection.Connectors.FirstOrDefault(c => c.Id == e.ConnectorId);
            // Each event waypoint becomes a DTO with its X and Y kept and Index cast explicitly to
            // int. For example, a waypoint at (40, 15) with index 2 becomes
            // MapConnectorWaypointDto(40, 15, 2). Previous waypoints are fully replaced, not
            // merged.
            if (connector is not null)
            {
                // 1. Update Waypoints in Data
                var updatedWaypoints = e.Waypoints.Select(w => new MapConnectorWaypointDto(
                    w.X,
                    w.Y,
                    (int)w.Index)).ToList();

                // 2. Update Anchors in Data
                var updatedData = connector.Data with
                {
                    Waypoints = updatedWaypoints,
                    SourceAnchor = e.SourceAnchor,
                    TargetAnchor = e.TargetAnchor
                };

                // 3. Update Connector
                var updatedConnector = connector with { Data = updatedData };

                // 4. Update MapProjection
                var index = mapProjection.Connectors.FindIndex(c => c.Id == e.ConnectorId);
                // The index is taken from the same collection the connector was found in. Writing
                // the copy at that index keeps the connector's position in the list.
                if (index != -1)
                {
                    // The list is copied and reassigned instead of edited in place, so the
                    // projection receives a new Connectors value.
                    var connectors = mapProjection.Connectors.ToList();
                    connectors[index] = updatedConnector;
                    mapProjection.Connectors = connectors;
                    mapProjection.LastUpdatedAt = e.Timestamp;

                    logger.LogDebug("Updated connector handles and waypoints in MapProjection for Connector {ConnectorId}",
                        e.ConnectorId);
                }
            }
        }
    }
}

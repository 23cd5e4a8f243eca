/*
 * Rewires a cached connector in the map projection to new source and target nodes after a
 * reconnect event. It copies the connector with updated Source, Target and Data. In Data,
 * waypoints and anchors are updated according to the event, and the copy is written back at the
 * connector's original index in a new list. A missing projection and a missing connector are each
 * logged as warnings, and in both cases nothing is changed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Events.Connectors;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;

namespace WelveLia.Projections.Handlers.Connectors;

public class ConnectorReconnectedHandler(
    ILogger<ConnectorReconnectedHandler> logger
) : IDomainEventHandler<ConnectorReconnected>
{
    public async Task HandleAsync(ConnectorReconnected e, PSDatabaseContext db, CancellationToken ct = default)
    {
        // 1. MapProjection.Connectors — Update Source and Target cache & Waypoints
        var mapProjection = await db.MapProjections.GetByMapAndBranchAsync(
            e.AggregateId, e.BranchId, ct);

        if (mapProjection is not null)
        {
            var connectorIndex = mapProjection.Connectors.FindIndex(c => c.Id == e.ConnectorId);
            if (connectorIndex != -1)
            {
                var connector = mapProjection.Connectors[connectorIndex];

                // The null-conditional means an event without waypoints yields null here rather
                // than an empty list. That null is used below to keep the existing route.
                var updatedWaypoints = e.Waypoints?.Select(w => new MapConnectorWaypointDto(
                    w.X,
                    w.Y,
                    (int)w.Index)).ToList();

                // When the event carries no waypoints, the stored ones stay. For example, a
                // connector with three waypoints and an event whose Waypoints is null still has
                // those three. Both anchors are always taken from the event, even when they are
                // null.
                var updatedData = connector.Data with
                {
                    Waypoints = updatedWaypoints ?? connector.Data.Waypoints,
                    SourceAnchor = e.SourceAnchor,
                    TargetAnchor = e.TargetAnchor
                };

                // Source and Target are replaced with the event's FromNodeId and ToNodeId. Label
                // and any other fields are carried over unchanged by the record copy.
                var updatedConnector = connector with
                {
                    Source = e.FromNodeId,
                    Target = e.ToNodeId,
                    Data = updatedData
                };

                // A fresh list with the replaced element is assigned, so the projection receives a
                // new Connectors value and the connector keeps its position.
                var updatedConnectors = mapProjection.Connectors.ToList();
                updatedConnectors[connectorIndex] = updatedConnector;
                mapProjection.Connectors = updatedConnectors;

                mapProjection.LastUpdatedAt = e.Timestamp;

                logger.LogDebug(
                    "Reconnected connector in MapProjection: Connector={ConnectorId}, NewSource={FromNodeId}, NewTarget={ToNodeId}",
                    e.ConnectorId, e.FromNodeId, e.ToNodeId);
            }
            else
            {
                logger.LogWarning(
                    "Connector not found in projection for ConnectorReconnected: Map={MapId}, Branch={BranchId}, Connector={ConnectorId}",
                    e.AggregateId, e.BranchId, e.ConnectorId);
            }
        }
        else
        {
            logger.LogWarning(
                "MapProjection not found for ConnectorReconnected: Map={MapId}, Branch={BranchId}",
                e.AggregateId, e.BranchId);
        }
    }
}

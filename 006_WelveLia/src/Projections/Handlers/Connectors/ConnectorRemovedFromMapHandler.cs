/*
 * Removes a connector from the map projection's connector collection for one map and branch. It
 * filters the collection by id, and only when that filter actually dropped something does it
 * replace the collection and update LastUpdatedAt. The change is staged on the supplied context
 * without calling SaveChanges, and a missing projection is only logged as a warning.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Events.Connectors;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;

namespace WelveLia.Projections.Handlers.Connectors;

public class ConnectorRemovedFromMapHandler(
    ILogger<ConnectorRemovedFromMapHandler> logger
) : IDomainEventHandler<ConnectorRemovedFromMap>
{
    public async Task HandleAsync(ConnectorRemovedFromMap e, PSDatabaseContext db, CancellationToken ct = default)
    {
        logger.LogInformation(
            "Projecting ConnectorRemovedFromMap: Map={MapId}, Branch={BranchId}, Connector={ConnectorId}",
            e.AggregateId, e.BranchId, e.ConnectorId);

        // 1. Update MapProjection.Connectors
        var mapProjection = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);
        if (mapProjection is not null)
        {
            // Every connector with a matching id is dropped, including any duplicates.
            var updatedConnectors = mapProjection.Connectors
                .Where(c => c.Id != e.ConnectorId)
                .ToList();

            // Comparing counts shows whether anything was removed. For example, four connectors
            // with one match give three, so the list is replaced. If the id is absent, both counts
            // stay four, and neither the collection nor the timestamp changes.
            if (updatedConnectors.Count != mapProjection.Connectors.Count)
            {
                mapProjection.Connectors = updatedConnectors;
                mapProjection.LastUpdatedAt = e.Timestamp;

                logger.LogDebug("Removed connector {ConnectorId} from MapProjection.Connectors",
                    e.ConnectorId);
            }
        }
        else
        {
            // Unlike the other missing-projection paths, there is no other staged change here, so
            // this warning is the only effect.
            logger.LogWarning(
                "MapProjection not found for Map={MapId}, Branch={BranchId} during ConnectorRemovedFromMap.",
                e.AggregateId, e.BranchId);
        }
    }
}

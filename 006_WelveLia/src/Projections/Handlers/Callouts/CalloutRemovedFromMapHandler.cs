/*
 * Removes a callout from a map branch's graph projection when a CalloutRemovedFromMap event is
 * projected. HandleAsync looks up the projection by map and branch, removes the first callout
 * whose Id matches from a copied list, assigns that list back and updates LastUpdatedAt. When
 * either the projection or the callout is absent it does nothing and logs no warning, so a
 * repeated removal is a no-op.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Events.Callouts;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;

namespace WelveLia.Projections.Handlers.Callouts;

/// <summary>
/// Handles CalloutRemovedFromMap event to remove Callout from graph projection.
/// </summary>
public class CalloutRemovedFromMapHandler : IDomainEventHandler<CalloutRemovedFromMap>
{
    private readonly ILogger<CalloutRemovedFromMapHandler> _logger;

    public CalloutRemovedFromMapHandler(ILogger<CalloutRemovedFromMapHandler> logger)
    {
        _logger = logger;
    }

    public async Task HandleAsync(CalloutRemovedFromMap e, PSDatabaseContext db, CancellationToken ct = default)
    {
        _logger.LogInformation(
            "Projecting CalloutRemovedFromMap: Map={MapId}, Branch={BranchId}, Callout={CalloutId}",
            e.AggregateId, e.BranchId, e.CalloutId);

        var projection = await db.MapProjections
            .GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);

        if (projection != null)
        {
            var callouts = projection.Callouts.ToList();
            var existing = callouts.FirstOrDefault(c => c.Id == e.CalloutId);

            if (existing != null)
            {
                // Remove takes out only one element, the first equal to the match, so if two
                // callouts shared this Id the other would stay.
                callouts.Remove(existing);
                projection.Callouts = callouts;
                projection.LastUpdatedAt = e.Timestamp;

                _logger.LogDebug("Removed callout {CalloutId} from MapProjection.Callouts", e.CalloutId);
            }
        }
    }
}

/*
 * Moves a callout inside a map branch's graph projection, setting its position and group when a
 * CalloutMovedOnMap event is projected. HandleAsync finds the projection by map and branch, then
 * the first callout whose Id matches. It builds a changed copy with a record with-expression and
 * swaps it into a copied list, which is then assigned back. A missing projection or callout ends
 * the call with no change and no warning.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Events.Callouts;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;

namespace WelveLia.Projections.Handlers.Callouts;

/// <summary>
/// Handles CalloutMovedOnMap event to update Callout position in graph projection.
/// </summary>
public class CalloutMovedOnMapHandler : IDomainEventHandler<CalloutMovedOnMap>
{
    private readonly ILogger<CalloutMovedOnMapHandler> _logger;

    public CalloutMovedOnMapHandler(ILogger<CalloutMovedOnMapHandler> logger)
    {
        _logger = logger;
    }

    public async Task HandleAsync(CalloutMovedOnMap e, PSDatabaseContext db, CancellationToken ct = default)
    {
        _logger.LogInformation(
            "Projecting CalloutMovedOnMap: Map={MapId}, Branch={BranchId}, Callout={CalloutId}, NewX={NewX}, NewY={NewY}",
            e.AggregateId, e.BranchId, e.CalloutId, e.NewX, e.NewY);

        var projection = await db.MapProjections
            .GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);

        if (projection != null)
        {
            var callouts = projection.Callouts.ToList();
            var existing = callouts.FirstOrDefault(c => c.Id == e.CalloutId);

            if (existing != null)
            {
                // Position, ParentId and Data.GroupId all come from the event, so every move
                // restates the group. When NewGroupId is null, ParentId and GroupId both become
                // null and the callout leaves any group. Data must be non-null for its
                // with-expression.
                var updated = existing with
                {
                    Position = new MapNodePositionDto
                    {
                        X = e.NewX,
                        Y = e.NewY
                    },
                    ParentId = e.NewGroupId?.ToString(),
                    Data = existing.Data with { GroupId = e.NewGroupId }
                };
                // IndexOf uses the record's equality to find the slot of the matched callout, so
                // the copy replaces it at the same place in the list order.
                var index = callouts.IndexOf(existing);
                callouts[index] = updated;
                projection.Callouts = callouts;
                projection.LastUpdatedAt = e.Timestamp;

                _logger.LogDebug("Updated callout {CalloutId} position to X={NewX}, Y={NewY}, GroupId={GroupId}",
                    e.CalloutId, e.NewX, e.NewY, e.NewGroupId);
            }
        }
    }
}

/*
 * Resizes a callout in a map branch's graph projection when a CalloutSizeUpdatedOnMap event is
 * projected. HandleAsync finds the projection by map and branch and the first callout with the
 * event's Id. It replaces that callout in a copied list with a record copy carrying the new width
 * and height, then assigns the list back along with the event's timestamp. A missing projection or
 * callout leaves everything unchanged and logs no warning.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Events.Callouts;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;

namespace WelveLia.Projections.Handlers.Callouts;

/// <summary>
/// Handles CalloutSizeUpdatedOnMap event to update Callout size in graph projection.
/// </summary>
public class CalloutSizeUpdatedOnMapHandler : IDomainEventHandler<CalloutSizeUpdatedOnMap>
{
    private readonly ILogger<CalloutSizeUpdatedOnMapHandler> _logger;

    public CalloutSizeUpdatedOnMapHandler(ILogger<CalloutSizeUpdatedOnMapHandler> logger)
    {
        _logger = logger;
    }

    public async Task HandleAsync(CalloutSizeUpdatedOnMap e, PSDatabaseContext db, CancellationToken ct = default)
    {
        _logger.LogInformation(
            "Projecting CalloutSizeUpdatedOnMap: Map={MapId}, Branch={BranchId}, Callout={CalloutId}, NewWidth={NewWidth}, NewHeight={NewHeight}",
            e.AggregateId, e.BranchId, e.CalloutId, e.NewWidth, e.NewHeight);

        var projection = await db.MapProjections
            .GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);

        if (projection != null)
        {
            var callouts = projection.Callouts.ToList();
            var existing = callouts.FirstOrDefault(c => c.Id == e.CalloutId);

            if (existing != null)
            {
                // The size is held in three places: the callout itself, its Style and its Data.
                // All three get the same values so readers of any of them agree; for example,
                // NewWidth 240 and NewHeight 120 end up in Width, Style.Width and Data.Width, and
                // likewise for height. Style and Data must be non-null for their with-expressions.
                var updatedCallout = existing with
                {
                    Width = e.NewWidth,
                    Height = e.NewHeight,
                    Style = existing.Style with
                    {
                        Width = e.NewWidth,
                        Height = e.NewHeight
                    },
                    Data = existing.Data with
                    {
                        Width = e.NewWidth,
                        Height = e.NewHeight
                    }
                };
                // Swap the copy into the original's slot so the callout keeps its place in the
                // list order.
                var index = callouts.IndexOf(existing);
                callouts[index] = updatedCallout;
                projection.Callouts = callouts;
                projection.LastUpdatedAt = e.Timestamp;

                _logger.LogDebug("Updated callout {CalloutId} size to Width={NewWidth}, Height={NewHeight}",
                    e.CalloutId, e.NewWidth, e.NewHeight);
            }
        }
    }
}

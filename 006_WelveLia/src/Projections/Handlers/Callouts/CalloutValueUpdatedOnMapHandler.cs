/*
 * Projects a CalloutValueUpdatedOnMap event by replacing the label of one callout in the map
 * projection for the event's map and branch. It copies the callout list and swaps in a rebuilt
 * callout record. It then assigns the list and the event timestamp back. A missing projection or
 * callout leaves everything unchanged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Events.Callouts;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Projections.Models;

namespace WelveLia.Projections.Handlers.Callouts;

public class CalloutValueUpdatedOnMapHandler : IDomainEventHandler<CalloutValueUpdatedOnMap>
{
    private readonly ILogger<CalloutValueUpdatedOnMapHandler> _logger;

    public CalloutValueUpdatedOnMapHandler(ILogger<CalloutValueUpdatedOnMapHandler> logger)
    {
        _logger = logger;
    }

    public async Task HandleAsync(
        CalloutValueUpdatedOnMap e,
        PSDatabaseContext db,
        CancellationToken ct = default)
    {
        _logger.LogInformation(
            "Projecting CalloutValueUpdatedOnMap: Map={MapId}, Branch={BranchId}, Callout={CalloutId}, NewValue={NewValue}",
            e.AggregateId, e.BranchId, e.CalloutId, e.NewValue);

        var projection = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);

        if (projection != null)
        {
            var callouts = projection.Callouts.ToList();
            var callout = callouts.FirstOrDefault(c => c.Id == e.CalloutId);

            if (callout != null)
            {
                // A null NewValue clears the label to an empty string rather than keeping the old
                // label.
                var updatedCallout = callout with
                {
                    Data = callout.Data with
                    {
                        Label = e.NewValue ?? string.Empty
                    }
                };

                // IndexOf finds the record just taken from this list. Reassigning Callouts is
                // required because the edit was made on a copy of the list.
                var index = callouts.IndexOf(callout);
                callouts[index] = updatedCallout;
                projection.Callouts = callouts;
                projection.LastUpdatedAt = e.Timestamp;

                _logger.LogDebug("Updated callout {CalloutId} value to {NewValue}",
                    e.CalloutId, e.NewValue);
            }
        }
    }
}

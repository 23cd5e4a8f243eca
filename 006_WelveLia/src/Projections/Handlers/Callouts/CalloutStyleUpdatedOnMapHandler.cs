/*
 * Applies a partial text-style change to one callout in the map projection for the event's map and
 * branch. The handler loads the projection and copies its callout list. It rebuilds the matching
 * callout record with merged styling, then writes the list and the event timestamp back onto the
 * projection. If the projection or the callout is missing, it returns without changing anything.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Events.Callouts;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Projections.Models;

namespace WelveLia.Projections.Handlers.Callouts;

public class CalloutStyleUpdatedOnMapHandler : IDomainEventHandler<CalloutStyleUpdatedOnMap>
{
    private readonly ILogger<CalloutStyleUpdatedOnMapHandler> _logger;

    public CalloutStyleUpdatedOnMapHandler(ILogger<CalloutStyleUpdatedOnMapHandler> logger)
    {
        _logger = logger;
    }

    public async Task HandleAsync(
        CalloutStyleUpdatedOnMap e,
        PSDatabaseContext db,
        CancellationToken ct = default)
    {
        _logger.LogInformation(
            "Projecting CalloutStyleUpdatedOnMap: Map={MapId}, Branch={BranchId}, Callout={CalloutId}",
            e.AggregateId, e.BranchId, e.CalloutId);

        // Lookup uses the event's AggregateId as the map id together with its branch, so the same
        // map on another branch is not touched.
        var projection = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);

        if (projection != null)
        {
            var callouts = projection.Callouts.ToList();
            var callout = callouts.FirstOrDefault(c => c.Id == e.CalloutId);
            if (callout != null)
            {
                // A callout with no styling yet starts from a default NodeStylingDto, so the merge
                // below always has a base to copy from.
                var currentStyling = callout.Data.Styling ?? new Application.DTOs.ProcessModeling.Map.NodeStylingDto();

                // Each event field that is null keeps the current value. For example, current
                // FontSize 12 and FontBold true, with event FontSize 16 and FontBold null, gives
                // FontSize 16 and FontBold true.
                var updatedStyling = currentStyling with
                {
                    TextColor = e.TextColor ?? currentStyling.TextColor,
                    FontSize = e.FontSize ?? currentStyling.FontSize,
                    FontBold = e.FontBold ?? currentStyling.FontBold,
                    FontItalic = e.FontItalic ?? currentStyling.FontItalic,
                    FontUnderline = e.FontUnderline ?? currentStyling.FontUnderline,
                    FontStrikethrough = e.FontStrikethrough ?? currentStyling.FontStrikethrough
                };

                // The same six merged values go into both Data.Styling and Style, so the two
                // copies of the text style stay in agreement.
                var updatedCallout = callout with
                {
                    Data = callout.Data with { Styling = updatedStyling },
                    Style = callout.Style with
                    {
                        TextColor = updatedStyling.TextColor,
                        FontSize = updatedStyling.FontSize,
                        FontBold = updatedStyling.FontBold,
                        FontItalic = updatedStyling.FontItalic,
                        FontUnderline = updatedStyling.FontUnderline,
                        FontStrikethrough = updatedStyling.FontStrikethrough
                    }
                };

                var index = callouts.IndexOf(callout);
                callouts[index] = updatedCallout;
                // ToList made a separate list, so the replaced callout only reaches the projection
                // through this reassignment.
                projection.Callouts = callouts;
                projection.LastUpdatedAt = e.Timestamp;

                _logger.LogDebug("Updated callout {CalloutId} style", e.CalloutId);
            }
        }
    }
}

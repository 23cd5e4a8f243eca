/*
 * Removes a property template id from the selected properties of one callout in the map projection
 * for the event's map and branch. It copies the callout list and rebuilds the matching callout
 * with the filtered list. It then assigns the list and the event timestamp back. A missing
 * projection is logged as a warning. A missing callout, or an id not in the list, changes nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Events.Callouts;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Projections.Models;

namespace WelveLia.Projections.Handlers.Callouts;

public class PropertyTemplateDetachedFromCalloutHandler : IDomainEventHandler<PropertyTemplateDetachedFromCallout>
{
    private readonly ILogger<PropertyTemplateDetachedFromCalloutHandler> _logger;

    public PropertyTemplateDetachedFromCalloutHandler(ILogger<PropertyTemplateDetachedFromCalloutHandler> logger)
    {
        _logger = logger;
    }

    public async Task HandleAsync(
        PropertyTemplateDetachedFromCallout e,
        PSDatabaseContext db,
        CancellationToken ct = default)
    {
        _logger.LogInformation(
            "Projecting PropertyTemplateDetachedFromCallout: Map={MapId}, Branch={BranchId}, Callout={CalloutId}, PropertyTemplateId={PropertyTemplateId}",
            e.AggregateId, e.BranchId, e.CalloutId, e.PropertyTemplateId);

        var projection = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);

        if (projection != null)
        {
            var callouts = projection.Callouts.ToList();
            var callout = callouts.FirstOrDefault(c => c.Id == e.CalloutId);

            if (callout != null)
            {
                // Null Data yields an empty list, so Contains is false. The rebuild below is
                // therefore only reached when Data is non-null.
                var currentProps = callout.Data?.CalloutSelectedProps ?? new List<int>();
                if (currentProps.Contains(e.PropertyTemplateId))
                {
                    // Where drops every copy of the id, not just the first.
                    var updatedProps = currentProps.Where(id => id != e.PropertyTemplateId).ToList();
                    // An emptied list is stored as null, matching a callout that never had
                    // properties. For example, [3, 7] detaching 7 gives [3], while [7] detaching 7
                    // gives null.
                    var updatedCallout = callout with
                    {
                        Data = callout.Data with { CalloutSelectedProps = updatedProps.Count > 0 ? updatedProps : null }
                    };

                    var index = callouts.IndexOf(callout);
                    callouts[index] = updatedCallout;
                    projection.Callouts = callouts;
                    projection.LastUpdatedAt = e.Timestamp;

                    _logger.LogDebug("Detached PropertyTemplate {PropertyTemplateId} from Callout {CalloutId}",
                        e.PropertyTemplateId, e.CalloutId);
                }
            }
        }
        else
        {
            _logger.LogWarning("MapProjection not found for Map={MapId}, Branch={BranchId}",
                e.AggregateId, e.BranchId);
        }
    }
}

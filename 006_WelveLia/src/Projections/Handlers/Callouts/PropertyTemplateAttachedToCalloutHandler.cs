/*
 * Records that a property template id is selected on one callout in the map projection for the
 * event's map and branch. The handler copies the callout list and builds a new callout whose
 * selected-props list gains the id. It then assigns the list and the event timestamp back. A
 * missing projection is logged as a warning. A missing callout, or an id already present, changes
 * nothing, not even LastUpdatedAt.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Events.Callouts;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using WelveLia.Projections.Models;

namespace WelveLia.Projections.Handlers.Callouts;

public class PropertyTemplateAttachedToCalloutHandler : IDomainEventHandler<PropertyTemplateAttachedToCallout>
{
    private readonly ILogger<PropertyTemplateAttachedToCalloutHandler> _logger;

    public PropertyTemplateAttachedToCalloutHandler(ILogger<PropertyTemplateAttachedToCalloutHandler> logger)
    {
        _logger = logger;
    }

    public async Task HandleAsync(
        PropertyTemplateAttachedToCallout e,
        PSDatabaseContext db,
        CancellationToken ct = default)
    {
        _logger.LogInformation(
            "Projecting PropertyTemplateAttachedToCallout: Map={MapId}, Branch={BranchId}, Callout={CalloutId}, PropertyTemplateId={PropertyTemplateId}",
            e.AggregateId, e.BranchId, e.CalloutId, e.PropertyTemplateId);

        var projection = await db.MapProjections.GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);

        if (projection != null)
        {
            var callouts = projection.Callouts.ToList();
            var callout = callouts.FirstOrDefault(c => c.Id == e.CalloutId);

            if (callout != null)
            {
                // Null Data and a null list both count as having no selected properties.
                var currentProps = callout.Data?.CalloutSelectedProps ?? new List<int>();
                // Skipping ids already present keeps the list free of duplicates when the same
                // attach is projected more than once.
                if (!currentProps.Contains(e.PropertyTemplateId))
                {
                    // The new list is a copy, so the existing list is left untouched. For example,
                    // [3] attaching 7 gives [3, 7].
                    var updatedProps = new List<int>(currentProps) { e.PropertyTemplateId };
                    // If Data was null, a default Data record is created to hold the new list.
                    var updatedCallout = callout with
                    {
                        Data = (callout.Data ?? new()) with { CalloutSelectedProps = updatedProps }
                    };

                    var index = callouts.IndexOf(callout);
                    callouts[index] = updatedCallout;
                    projection.Callouts = callouts;
                    projection.LastUpdatedAt = e.Timestamp;

                    _logger.LogDebug("Attached PropertyTemplate {PropertyTemplateId} to Callout {CalloutId}",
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

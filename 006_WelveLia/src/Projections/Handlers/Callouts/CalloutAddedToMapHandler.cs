/*
 * Adds a callout to a map branch's graph projection when a CalloutAddedToMap event is projected.
 * HandleAsync loads the projection for the event's map and branch and, if none exists, logs a
 * warning and stops. Otherwise it maps the event to a MapCalloutDto with Mapster and appends it,
 * unless a callout with the same Id is already there. The change is left on the tracked
 * projection, and nothing here saves the context.
 */
using Mapster;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Events.Callouts;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;

namespace WelveLia.Projections.Handlers.Callouts;

/// <summary>
/// Handles CalloutAddedToMap event to add Callout to graph projection.
/// </summary>
public class CalloutAddedToMapHandler : IDomainEventHandler<CalloutAddedToMap>
{
    private readonly ILogger<CalloutAddedToMapHandler> _logger;
    /// <summary>
    /// Mapster mapper that turns the whole event into the new callout DTO, so the callout's fields
    /// come from the event alone.
    /// </summary>
    private readonly MapsterMapper.IMapper _mapper;

    public CalloutAddedToMapHandler(ILogger<CalloutAddedToMapHandler> logger, MapsterMapper.IMapper mapper)
    {
        _logger = logger;
        _mapper = mapper;
    }

    public async Task HandleAsync(CalloutAddedToMap e, PSDatabaseContext db, CancellationToken ct = default)
    {
        _logger.LogInformation(
            "Projecting CalloutAddedToMap: Map={MapId}, Branch={BranchId}, Callout={CalloutId}",
            e.AggregateId, e.BranchId, e.CalloutId);

        var projection = await db.MapProjections
            .GetByMapAndBranchAsync(e.AggregateId, e.BranchId, ct);

        if (projection != null)
        {
            // Check if already exists
            var exists = projection.Callouts.Any(c => c.Id == e.CalloutId);

            // The Id check makes a replayed event harmless: projecting the same CalloutAddedToMap
            // twice leaves one callout, and LastUpdatedAt does not move the second time.
            if (!exists)
            {
                var newCallout = _mapper.Map<MapCalloutDto>(e);

                // Copy the current callouts, append, then assign the new list back, so Callouts
                // gets a new list instead of the old collection being changed.
                var updatedCallouts = projection.Callouts.ToList();
                updatedCallouts.Add(newCallout);
                projection.Callouts = updatedCallouts;
                projection.LastUpdatedAt = e.Timestamp;

                _logger.LogDebug("Added callout {CalloutId} to MapProjection.Callouts", e.CalloutId);
            }
        }
        else
        {
            _logger.LogWarning("MapProjection not found for Map={MapId}, Branch={BranchId}",
                e.AggregateId, e.BranchId);
        }
    }
}

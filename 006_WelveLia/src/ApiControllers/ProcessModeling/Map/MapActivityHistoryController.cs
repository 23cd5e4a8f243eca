using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.UserAuth;
using WelveLia.Services.ProcessModeling.Map.MapActivationHistory;

namespace WelveLia.ApiControllers.ProcessModeling.Map;

/// <summary>
/// API controller for map activity history.
/// Provides endpoints for retrieving daily change summaries and detailed activity logs for maps.
/// </summary>
[ApiController]
[Route("api/v0/map/{id}")]
[Tags("Map Activity History API")]
[Authorize]
[CheckBlockedTokens]
[BaseLicensedResource]
public class MapActivityHistoryController(IMapActivityHistoryService service) : ControllerBase
{
    /// <summary>
    /// Retrieves a summary of map changes grouped by date.
    /// </summary>
    /// <param name="id">The unique identifier of the map.</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation.</param>
    /// <returns>
    /// A sorted dictionary where each key is a date (DateOnly) and each value is the count of activities that occurred on that date.
    /// </returns>
    [HttpGet("daily-change-summary")]
    public async Task<SortedDictionary<DateOnly, int>> GetDailyChangeSummary(
        [FromRoute] Guid id,
        CancellationToken cancellationToken)
    {
        // SortedDictionary keeps its keys in ascending order, so the serialized object lists days
        // from oldest to newest.
        var result = await service.GetDailyChangeSummary(id, cancellationToken);
        return result;
    }

    /// <summary>
    /// Retrieves all activity history records for a specific map on a given date.
    /// </summary>
    /// <param name="id">The unique identifier of the map.</param>
    /// <param name="date">The date for which to retrieve activity history.</param>
    /// <param name="cancellationToken">The cancellation token to cancel the operation.</param>
    /// <returns>
    /// A read-only collection of activity history DTOs containing details about each change that occurred on the specified date.
    /// </returns>
    [HttpGet("activity-history/{date}")]
    public async Task<IReadOnlyCollection<MapActivityHistoryDto>> GetActivityHistoryByDate(
        [FromRoute] Guid id,
        [FromRoute] DateOnly date,
        CancellationToken cancellationToken)
    {
        // The route template has no type constraints, so both values must parse here: id as a Guid
        // and date as a DateOnly. Under ApiController a failed bind returns 400 before this action
        // runs.
        var result = await service.GetMapActivityHistoryByDay(id, date, cancellationToken);
        // An empty collection still returns 200 with an empty JSON array.
        return result;
    }
}

/*
 * Returns workday-photo data for one recorder, or for a filtered set of departments and employees:
 * per-day figures, per-app figures and the available date range. Date-bounded actions first
 * validate from and to with TryParseRange. Day-based actions also check the UTC offset with
 * IsValidUtcOffset. Either failure answers 400 with a fixed message before any service call.
 * Per-recorder actions turn a null service result into 404, while summary actions always return
 * 200 and replace missing filter arrays with empty ones.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Application.DTOs.TaskMining;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Constants;
using Swashbuckle.AspNetCore.Annotations;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Auth.ActionFilters;

using PermissionsList = WelveLia.Shared.Constants.AccessRulesConstants.PermissionsKeys;

namespace WelveLia.ApiControllers.TaskMining
{
  [Tags("Workday Photo API")]
  [ApiController]
  [Authorize]
  [ProLicensedResource]
  [Route("api/v0/workday-photo")]
  public class WorkdayPhotoApiController : ControllerBase
  {
    private IWorkdayPhotoService _workdayPhotoService;

    public WorkdayPhotoApiController(IWorkdayPhotoService workdayPhotoService)
    {
      _workdayPhotoService = workdayPhotoService;
    }

    /// <summary>
    /// The :int constraint means a non-numeric recorderId matches no route and gets 404 rather than
    /// 400. The range is checked before the offset, so a request that is bad in both reports only
    /// the date error.
    /// </summary>
    [HttpGet("{recorderId:int}/days")]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleTaskMiningPrefixModuleActionsViewKey))]
    public async Task<IActionResult> GetDays(
      [FromRoute] int recorderId,
      [FromQuery] string from,
      [FromQuery] string to,
      [FromQuery] int utcOffsetMinutes = 0,
      CancellationToken ct = default)
    {
      if (!TryParseRange(from, to, out var fromDate, out var toDate))
      {
        return BadRequest("from/to must be yyyy-MM-dd and from must not be later than to");
      }

      if (!IsValidUtcOffset(utcOffsetMinutes))
      {
        return BadRequest("utcOffsetMinutes must be between -720 and 840");
      }

      var result = await _workdayPhotoService.GetDaysAsync(recorderId, fromDate, toDate, utcOffsetMinutes, ct);

      return result is null ? NotFound() : Ok(result);
    }

    /// <summary>
    /// Unlike GetDays, this action accepts no utcOffsetMinutes, so the parsed dates go to the
    /// service without any offset.
    /// </summary>
    [HttpGet("{recorderId:int}/apps")]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleTaskMiningPrefixModuleActionsViewKey))]
    public async Task<IActionResult> GetApps(
      [FromRoute] int recorderId,
      [FromQuery] string from,
      [FromQuery] string to,
      CancellationToken ct = default)
    {
      if (!TryParseRange(from, to, out var fromDate, out var toDate))
      {
        return BadRequest("from/to must be yyyy-MM-dd and from must not be later than to");
      }

      var result = await _workdayPhotoService.GetAppsAsync(recorderId, fromDate, toDate, ct);

      return result is null ? NotFound() : Ok(result);
    }

    /// <summary>
    /// Takes no dates at all and answers 404 when the service returns null for the recorder.
    /// </summary>
    [HttpGet("{recorderId:int}/range")]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleTaskMiningPrefixModuleActionsViewKey))]
    public async Task<IActionResult> GetRange([FromRoute] int recorderId, CancellationToken ct = default)
    {
      var result = await _workdayPhotoService.GetRangeAsync(recorderId, ct);

      return result is null ? NotFound() : Ok(result);
    }

    [HttpGet("summary/days")]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleTaskMiningPrefixModuleActionsViewKey))]
    public async Task<IActionResult> GetSummaryDays(
      [FromQuery] string from,
      [FromQuery] string to,
      [FromQuery] string[] departments = null,
      [FromQuery] int[] employees = null,
      [FromQuery] int utcOffsetMinutes = 0,
      CancellationToken ct = default)
    {
      if (!TryParseRange(from, to, out var fromDate, out var toDate))
      {
        return BadRequest("from/to must be yyyy-MM-dd and from must not be later than to");
      }

      if (!IsValidUtcOffset(utcOffsetMinutes))
      {
        return BadRequest("utcOffsetMinutes must be between -720 and 840");
      }

      // An absent departments or employees query binds as null and is replaced with an empty
      // array, so the service never receives null. What an empty filter selects is decided by the
      // service.
      var result = await _workdayPhotoService.GetSummaryDaysAsync(
        departments ?? Array.Empty<string>(),
        employees ?? Array.Empty<int>(),
        fromDate,
        toDate,
        utcOffsetMinutes,
        ct);

      return Ok(result);
    }

    [HttpGet("summary/apps")]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleTaskMiningPrefixModuleActionsViewKey))]
    public async Task<IActionResult> GetSummaryApps(
      [FromQuery] string from,
      [FromQuery] string to,
      [FromQuery] string[] departments = null,
      [FromQuery] int[] employees = null,
      CancellationToken ct = default)
    {
      if (!TryParseRange(from, to, out var fromDate, out var toDate))
      {
        return BadRequest("from/to must be yyyy-MM-dd and from must not be later than to");
      }

      var result = await _workdayPhotoService.GetSummaryAppsAsync(
        departments ?? Array.Empty<string>(),
        employees ?? Array.Empty<int>(),
        fromDate,
        toDate,
        ct);

      return Ok(result);
    }

    [HttpGet("summary/range")]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleTaskMiningPrefixModuleActionsViewKey))]
    public async Task<IActionResult> GetSummaryRange(
      [FromQuery] string[] departments = null,
      [FromQuery] int[] employees = null,
      CancellationToken ct = default)
    {
      var result = await _workdayPhotoService.GetSummaryRangeAsync(
        departments ?? Array.Empty<string>(),
        employees ?? Array.Empty<int>(),
        ct);

      return Ok(result);
    }

    /// <summary>
    /// Accepts -720 to 840 inclusive, which is UTC-12:00 through UTC+14:00. So 840 passes, while
    /// 841 and -721 fail.
    /// </summary>
    private static bool IsValidUtcOffset(int utcOffsetMinutes)
    {
      return utcOffsetMinutes >= -720 && utcOffsetMinutes <= 840;
    }

    /// <summary>
    /// Both strings must match yyyy-MM-dd exactly under the invariant culture. DateTimeStyles.None
    /// rejects surrounding spaces, a null string fails to parse, and from equal to to is accepted
    /// as a one-day range.
    /// </summary>
    private static bool TryParseRange(string from, string to, out DateOnly fromDate, out DateOnly toDate)
    {
      // The && chain may stop after the first TryParseExact and leave toDate unwritten, so it is
      // set here to satisfy definite assignment. fromDate is always written by the first call.
      toDate = default;

      return DateOnly.TryParseExact(from, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out fromDate) &&
             DateOnly.TryParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out toDate) &&
             fromDate <= toDate;
    }
  }
}

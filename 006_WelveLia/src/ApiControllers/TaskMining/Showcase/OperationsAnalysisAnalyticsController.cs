/*
 * Serves two read-only analytics endpoints that turn query-string filters into an AnalyticsFilter
 * and hand it to ProcessAnalyticsReadService. Each request also resolves, from the authenticated
 * principal, the set of departments the caller may see, and passes that set alongside the filter.
 * BuildFilter turns missing arrays into empty ones, so the service never receives null
 * collections.
 */
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining;
using WelveLia.TaskMining.Read;
using WelveLia.TaskMining.Read.Dtos;

namespace WelveLia.ApiControllers.TaskMining.Showcase;

[ApiController]
[Authorize]
[ProLicensedResource]
[Tags("Operations Analysis Analytics API")]
[Route("api/v0/oa/analytics")]
public class OperationsAnalysisAnalyticsController(ProcessAnalyticsReadService readService, ITaskMiningDataScopeService dataScopeService) : ControllerBase
{
    [HttpGet("range")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsAnalyticsActionsEditKey")]
    public async Task<IActionResult> GetRange(
        [FromQuery] string[]? departments = null,
        [FromQuery] int[]? employees = null,
        CancellationToken cancellationToken = default)
    {
        // The range query takes no dates or complexity, so those filter slots are null here and
        // only the department and employee lists narrow the result.
        var filter = BuildFilter(null, null, departments, employees, null);

        // The allowed-department lookup is awaited as an argument, so it always finishes before
        // GetRangeAsync starts. Each request does its own lookup for the current user.
        var result = await readService.GetRangeAsync(
            filter,
            await dataScopeService.GetAllowedDepartmentsAsync(new UserDto(User), cancellationToken),
            cancellationToken);

        return Ok(result);
    }

    [HttpGet("summary")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsAnalyticsActionsEditKey")]
    public async Task<IActionResult> GetSummary(
        [FromQuery] DateOnly? from = null,
        [FromQuery] DateOnly? to = null,
        [FromQuery] string[]? departments = null,
        [FromQuery] int[]? employees = null,
        [FromQuery] string[]? complexity = null,
        CancellationToken cancellationToken = default)
    {
        var filter = BuildFilter(from, to, departments, employees, complexity);

        var result = await readService.GetSummaryAsync(
            filter,
            await dataScopeService.GetAllowedDepartmentsAsync(new UserDto(User), cancellationToken),
            cancellationToken);

        return Ok(result);
    }

    /// <summary>
    /// Both actions rely on this to normalise input. Absent query parameters become empty arrays or
    /// lists, not nulls.
    /// </summary>
    private static AnalyticsFilter BuildFilter(
        DateOnly? from,
        DateOnly? to,
        string[]? departments,
        int[]? employees,
        string[]? complexity) =>
        new(
            from,
            to,
            departments ?? Array.Empty<string>(),
            employees ?? Array.Empty<int>(),
            (complexity ?? Array.Empty<string>())
                .Select(band => Enum.TryParse(band, ignoreCase: true, out ComplexityBand parsed)
                    ? (ComplexityBand?)parsed
                    : null)
                .Where(band => band.HasValue)
                .Select(band => band!.Value)
                .ToList());
}

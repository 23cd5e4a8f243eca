/*
 * Serves employee list, profile and single-day endpoints backed by EmployeeReadService. Every
 * action first resolves, from the current user, the departments that user may see, and passes that
 * set to the service. The service then decides what falls outside scope. A null result from
 * profile or day becomes 404.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining;
using WelveLia.TaskMining.Read;

namespace WelveLia.ApiControllers.TaskMining.Showcase;

[ApiController]
[Authorize]
[ProLicensedResource]
[Tags("Operations Analysis Employees API")]
[Route("api/v0/oa/employees")]
public class OperationsAnalysisEmployeeController(EmployeeReadService employeeReadService, ITaskMiningDataScopeService dataScopeService) : ControllerBase
{
    [HttpGet]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsEmployeesActionsEditKey")]
    public async Task<IActionResult> GetList([FromQuery] string? department, CancellationToken cancellationToken)
    {
        var result = await employeeReadService.GetListAsync(
            department,
            await dataScopeService.GetAllowedDepartmentsAsync(new UserDto(User), cancellationToken),
            cancellationToken);
        return Ok(result);
    }

    [HttpGet("{recorderId:int}")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsEmployeesActionsEditKey")]
    public async Task<IActionResult> GetProfile(int recorderId, CancellationToken cancellationToken)
    {
        var profile = await employeeReadService.GetProfileAsync(
            recorderId,
            await dataScopeService.GetAllowedDepartmentsAsync(new UserDto(User), cancellationToken),
            cancellationToken);
        return profile is not null ? Ok(profile) : NotFound();
    }

    [HttpGet("{recorderId:int}/day/{date}")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsEmployeesActionsEditKey")]
    public async Task<IActionResult> GetDay(int recorderId, string date, CancellationToken cancellationToken)
    {
        // The day segment must match yyyy-MM-dd exactly under the invariant culture. A
        // single-digit month or day, or any trailing time part, fails here and returns 400 before
        // any scope lookup or service call.
        if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d))
        {
            return BadRequest("date must be yyyy-MM-dd");
        }
        // The scope lookup runs only after the date parsed, and the parsed DateOnly is what the
        // service receives.
        var day = await employeeReadService.GetDayAsync(
            recorderId,
            d,
            await dataScopeService.GetAllowedDepartmentsAsync(new UserDto(User), cancellationToken),
            cancellationToken);
        return day is not null ? Ok(day) : NotFound();
    }
}

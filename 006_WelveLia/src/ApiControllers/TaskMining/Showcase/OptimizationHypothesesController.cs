/*
 * Lists, generates and updates optimization hypotheses over HTTP. The class attributes add
 * authorization, blocked-token, licence and action-permission filters, and each action also checks
 * the view permission through the access service. After that check passes, each action asks the
 * data scope service for the caller's allowed departments. It then passes them to the hypothesis
 * service along with the requested department or id, so the service limits the results. The
 * controller does no filtering of its own.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Services.TaskMining;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.UserAuth;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Constants;

namespace WelveLia.ApiControllers.TaskMining.Showcase;

[ApiController]
[Authorize]
[CheckBlockedTokens]
[ProLicensedResource]
[ActionAccessByPermission(new[] { "ModuleTaskMiningFunctionsOperationsActionsEditKey" })]
[Route("api/v0/oa/optimization-hypotheses")]
public sealed class OptimizationHypothesesController : ControllerBase
{
    private readonly OptimizationHypothesisService _service;
    private readonly ITaskMiningDataScopeService _dataScope;
    private readonly IAccessEvaluationService _access;

    public OptimizationHypothesesController(
        OptimizationHypothesisService service,
        ITaskMiningDataScopeService dataScope,
        IAccessEvaluationService access)
    {
        _service = service;
        _dataScope = dataScope;
        _access = access;
    }

    [HttpGet]
    public async Task<IActionResult> List([FromQuery] string? department, CancellationToken ct)
    {
        // The view check runs before the data-scope lookup, so a denied caller gets Forbid and no
        // departments are loaded.
        if (!await CanViewTaskMiningAsync(ct))
        {
            return Forbid();
        }

        var result = await _service.ListAsync(department, await _dataScope.GetAllowedDepartmentsAsync(new UserDto(User), ct), ct);
        return Ok(result);
    }

    [HttpPost("generate")]
    public async Task<IActionResult> Generate([FromBody] GenerateOptimizationHypotheses request, CancellationToken ct)
    {
        if (!await CanViewTaskMiningAsync(ct))
        {
            return Forbid();
        }

        var result = await _service.GenerateAsync(request.Department, await _dataScope.GetAllowedDepartmentsAsync(new UserDto(User), ct), ct);
        return Ok(result);
    }

    [HttpPatch("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateOptimizationHypothesis request, CancellationToken ct)
    {
        if (!await CanViewTaskMiningAsync(ct))
        {
            return Forbid();
        }

        var result = await _service.UpdateAsync(id, request, await _dataScope.GetAllowedDepartmentsAsync(new UserDto(User), ct), ct);
        // A null result from the service becomes NotFound; any other result is returned with Ok.
        return result is null ? NotFound() : Ok(result);
    }

    // Builds the permission key from the module view constant and evaluates it for the current
    // user; each action calls this on its own.
    private Task<bool> CanViewTaskMiningAsync(CancellationToken ct)
        => _access.IsAllowedAction(new UserDto(User),
            PermissionKeysHelper.GenerateKey(AccessRulesConstants.PermissionsKeys
                .ModuleTaskMiningPrefixModuleActionsViewKey), ct);
}

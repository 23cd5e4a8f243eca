/*
 * Provides create, read, update, delete and status-switch endpoints for license allocation rules,
 * and each one passes straight through to the injected rule service. The class-level base licence
 * check applies to every action. Write actions add the Pro licence and the edit permission key on
 * top of it. Create and Update take a validator from the request's services and hand it to the
 * service. Create and Delete also pass the caller's id, taken from the NameIdentifier claim.
 */
using System.Security.Claims;
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.LicenseAllocationRuleService;
using WelveLia.ViewModels.License;

namespace WelveLia.ApiControllers;

[Authorize]
[BaseLicensedResource]
[Route("api/v0/license-allocation-rules")]
[ApiController]
[Tags("License Allocation Rules API")]
public class LicenseAllocationRuleApiController(ILicenseAllocationRuleService service) : ControllerBase
{
    private readonly ILicenseAllocationRuleService _service = service;

    /// <summary>
    /// Returns all license allocation rules.
    /// </summary>
    [HttpGet]
    [ActionAccessByPermission("ModuleAdminSubModulesLicensesPrefixModuleActionsViewKey")]
    public async Task<IReadOnlyCollection<LicenseAllocationRuleGetDto>> GetList(CancellationToken cancellationToken)
    {
        // Reads need only the view permission key, while edits need the separate edit key.
        var result = await _service.GetList(cancellationToken);
        return result;
    }

    /// <summary>
    /// Returns a license allocation rule by id.
    /// </summary>
    [HttpGet("{id}")]
    [ActionAccessByPermission("ModuleAdminSubModulesLicensesPrefixModuleActionsViewKey")]
    public async Task<LicenseAllocationRuleDto> GetById([FromRoute] Guid id, CancellationToken cancellationToken)
    {
        var result = await _service.GetById(id, cancellationToken);
        return result;
    }

    /// <summary>
    /// Creates a new license allocation rule.
    /// </summary>
    [HttpPost]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleAdminSubModulesLicensesPrefixModuleActionsEditKey")]
    public async Task<Guid> Create([FromBody] LicenseAllocationRuleDto dto,
        [FromServices] LicenseAllocationRuleDtoValidator validator,
        CancellationToken cancellationToken)
    {
        // The caller's id goes first. The null-forgiving operator only silences the compiler, so
        // if the claim were absent the service would receive null.
        var result = await _service.Create(User.FindFirstValue(ClaimTypes.NameIdentifier)!, dto, validator, cancellationToken);
        return result;
    }

    /// <summary>
    /// Updates an existing license allocation rule.
    /// </summary>
    [HttpPut("{id}")]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleAdminSubModulesLicensesPrefixModuleActionsEditKey")]
    public async Task<IActionResult> Update(Guid id, [FromBody] LicenseAllocationRuleDto dto,
        [FromServices] LicenseAllocationRuleDtoValidator validator,
        CancellationToken cancellationToken)
    {
        // The id has no [FromRoute], but with [ApiController] a simple parameter that matches the
        // {id} route token binds from the route. Unlike Create, this call passes no user id.
        await _service.Update(id, dto, validator, cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Switch between active and draft states.
    /// </summary>
    [ProLicensedResource]
    [HttpPatch("{id}/status")]
    [ActionAccessByPermission("ModuleAdminSubModulesLicensesPrefixModuleActionsEditKey")]
    public async Task<IActionResult> UpdateStatus(Guid id,
        LicenseAllocationChangeStatusDto dto,
        CancellationToken cancellationToken)
    {
        // The dto has no [FromBody], but [ApiController] infers the body as the source for complex
        // types, so the status change arrives as JSON.
        await _service.ChangeStatus(id, dto, cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Deletes a license allocation rule.
    /// </summary>
    [ProLicensedResource]
    [HttpDelete("{id}")]
    [ActionAccessByPermission("ModuleAdminSubModulesLicensesPrefixModuleActionsEditKey")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
    {
        // Passes the user id before the rule id, which is the reverse of the argument order used
        // by Update.
        await _service.Delete(User.FindFirstValue(ClaimTypes.NameIdentifier)!, id, cancellationToken);
        return NoContent();
    }
}

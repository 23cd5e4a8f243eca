/*
 * Serves HTTP endpoints to read, request and delete the BI dashboard bundle of one business
 * process, and hands the work to BiExportService. Each action first loads the current view from
 * the service to confirm the process exists, and returns a localized 404 if it does not. Only
 * after that does it check per-process access through the access guard, so a missing process gives
 * 404 before any 403. Reading needs the Reader role, and requesting or deleting needs Editor.
 * Service outcomes and lock errors are mapped to localized 202, 409 or 204 responses.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Npgsql;
using WelveLia.Infrastructure.Ai.BiExports;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Features;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared;
using WelveLia.Shared.Enums;
using WelveLia.UserAuth;

namespace WelveLia.ApiControllers.Ai;

/// <summary>
/// BI exports: the per-process dashboard bundle. Reading requires viewer access to the
/// process; requesting and deleting the bundle require editor access.
/// </summary>
[ApiController]
[Route("api/v1/business-processes/{businessProcessId:guid}/bi-export")]
[Tags("Business Process Aggregate API")]
[Authorize]
[CheckBlockedTokens]
[RequireFeature("process_mining_module")]
[ActionAccessByPermission(new string[] { "ModuleProcessAnalyticsPrefixModuleActionsViewKey" })]
[ProLicensedResource]
public sealed class BiExportController : ControllerBase
{
    private readonly BiExportService _biExportService;
    private readonly IBusinessProcessAccessGuard _accessGuard;
    private readonly IStringLocalizer<SharedResource> _localizer;

    public BiExportController(
        BiExportService biExportService,
        IBusinessProcessAccessGuard accessGuard,
        IStringLocalizer<SharedResource> localizer)
    {
        _biExportService = biExportService;
        _accessGuard = accessGuard;
        _localizer = localizer;
    }

    /// <summary>The process's bundle state.</summary>
    [HttpGet]
    [ProducesResponseType(typeof(BiExportView), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Get(Guid businessProcessId)
    {
        // A null view is taken to mean the process does not exist. The request's abort token is
        // passed along, so the lookup is cancelled if the client disconnects.
        var view = await _biExportService.GetAsync(businessProcessId, HttpContext.RequestAborted);
        if (view is null)
            return NotFound(new Response<string>(_localizer["BiExportProcessNotFound"].Value));

        // The Reader role is enough here, while Generate and Delete ask for Editor with the same
        // guard call.
        var canView = await _accessGuard.HasAccessIgnoringLicenseAsync(User, businessProcessId, AccessRole.Reader, HttpContext.RequestAborted);
        if (!canView)
            return Forbid();

        return Ok(view);
    }

    /// <summary>Request the dashboard bundle (editor); 202 when accepted.</summary>
    [HttpPost]
    [ProducesResponseType(typeof(BiExportView), StatusCodes.Status202Accepted)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    public async Task<IActionResult> Generate(Guid businessProcessId)
    {
        // The view is loaded only to check that the process exists. Its contents are not used
        // later in this action.
        var current = await _biExportService.GetAsync(businessProcessId, HttpContext.RequestAborted);
        if (current is null)
            return NotFound(new Response<string>(_localizer["BiExportProcessNotFound"].Value));

        var canEdit = await _accessGuard.HasAccessIgnoringLicenseAsync(User, businessProcessId, AccessRole.Editor, HttpContext.RequestAborted);
        if (!canEdit)
            return Forbid();

        // The acting user's id is read from the claims principal and passed to the service.
        var user = new UserDto(User);
        var result = await _biExportService.RequestAsync(businessProcessId, user.Id, HttpContext.RequestAborted);
        // The service reports its own ProcessNotFound, so that case is handled again here even
        // after the earlier existence check. NoSources becomes 409. An outcome value that is not
        // listed throws InvalidOperationException instead of returning a response.
        return result.Outcome switch
        {
            BiExportRequestOutcome.Accepted => Accepted(result.View),
            BiExportRequestOutcome.ProcessNotFound => NotFound(new Response<string>(_localizer["BiExportProcessNotFound"].Value)),
            BiExportRequestOutcome.NoSources => Conflict(new Response<string>(_localizer["BiExportNoSources"].Value)),
            _ => throw new InvalidOperationException($"Unknown BI export request outcome: {result.Outcome}"),
        };
    }

    /// <summary>Remove the dashboard bundle and its definition (editor).</summary>
    [HttpDelete]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status403Forbidden)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    public async Task<IActionResult> Delete(Guid businessProcessId)
    {
        var current = await _biExportService.GetAsync(businessProcessId, HttpContext.RequestAborted);
        if (current is null)
            return NotFound(new Response<string>(_localizer["BiExportProcessNotFound"].Value));

        var canEdit = await _accessGuard.HasAccessIgnoringLicenseAsync(User, businessProcessId, AccessRole.Editor, HttpContext.RequestAborted);
        if (!canEdit)
            return Forbid();

        var user = new UserDto(User);
        // Only PostgreSQL errors with SQLSTATE 55P03 (lock_not_available) are caught here. Any
        // other exception from the delete propagates.
        try
        {
            await _biExportService.DeleteAsync(businessProcessId, user.Id, HttpContext.RequestAborted);
        }
        catch (PostgresException ex) when (ex.SqlState == "55P03")
        {
            // 55P03 means the export's tables could not be locked, so the caller gets 409 and can
            // retry later.
            return Conflict(new Response<string>(_localizer["BiExportTablesInUse"].Value));
        }

        // The delete completed without error, so the response is 204 with no body.
        return NoContent();
    }
}

/*
 * Serves HTTP endpoints that list a user's active or completed sessions and end one session,
 * handing each request straight to the injected session service. The authorization, blocked-token
 * and licence filters on the class apply to every action. Each action also needs a named
 * permission: the logs view key for both listings and the users edit key for termination.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Models.Requests;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.UserAuth;

namespace WelveLia.ApiControllers.Identity;

[Tags("Users Sessions API")]
[ApiController]
[Route("api/v0/user-sessions")]
[Authorize, CheckBlockedTokens, ProLicensedResource]
public sealed class UserSessionsController(IUserSessionsService userSessionsService) : ControllerBase
{
    /// <summary>
    /// The one dependency shared by all three actions.
    /// </summary>
    private readonly IUserSessionsService _userSessionsService = userSessionsService;

    [HttpGet("active")]
    [ProducesResponseType<UserSessionsResponse>(StatusCodes.Status200OK)]
    [ProducesResponseType<ValidationProblemDetails>(StatusCodes.Status400BadRequest)]
    [ProducesResponseType<ProblemDetails>(StatusCodes.Status500InternalServerError)]
    [ActionAccessByPermission("ModuleAdminSubModulesLogsPrefixModuleActionsViewKey")]
    public async Task<IActionResult> GetActiveSessions([FromQuery]UserSessionsRequest request,
        CancellationToken cancellationToken)
    {
        // The query-bound request passes through unchanged, and whatever the service returns
        // becomes the 200 body.
        var result = await _userSessionsService.GetActiveSessions(request, cancellationToken);
        
        return Ok(result);
    }

    /// <summary>
    /// Takes the same query shape as the active listing, so both can be paged or filtered alike.
    /// </summary>
    [HttpGet("completed")]
    [ProducesResponseType<UserSessionsResponse>(StatusCodes.Status200OK)]
    [ProducesResponseType<ValidationProblemDetails>(StatusCodes.Status400BadRequest)]
    [ProducesResponseType<ProblemDetails>(StatusCodes.Status500InternalServerError)]
    [ActionAccessByPermission("ModuleAdminSubModulesLogsPrefixModuleActionsViewKey")]
    public async Task<IActionResult> GetCompletedSessions([FromQuery]UserSessionsRequest request,
        CancellationToken cancellationToken)
    {
        var result = await _userSessionsService.GetCompletedSessions(request, cancellationToken);
        
        return Ok(result);
    }

    /// <summary>
    /// The guid constraint means a path segment that is not a GUID does not match this route at
    /// all.
    /// </summary>
    [HttpDelete("{sessionId:guid}/terminate")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType<ValidationProblemDetails>(StatusCodes.Status400BadRequest)]
    [ProducesResponseType<ProblemDetails>(StatusCodes.Status500InternalServerError)]
    [ActionAccessByPermission("ModuleAdminSubModulesUsersPrefixModuleActionsEditKey")]
    public async Task<IActionResult> Terminate([FromRoute] Guid sessionId, CancellationToken cancellationToken)
    {
        await _userSessionsService.TerminateSession(sessionId, cancellationToken);
        
        // Answers 204 with no body once the service call finishes without throwing.
        return NoContent();
    }
}

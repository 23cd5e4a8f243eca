/*
 * Exposes one endpoint that applies an AI-produced change to a branch of a map. The attributes
 * gate it: the caller must be authenticated, hold a token that passes the blocked-token check,
 * meet the licence requirement, have the AI permission and hold at least the Editor role on the
 * map. The work is delegated to IAiMapApplyService. An AiMapApplyException is turned into a
 * ProblemDetails response: 400 when the map is invalid and 409 for any other rejection reason.
 */
using Microsoft.AspNetCore.Http.Features;
using WelveLia.Services.AiAssistant.MapApply;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Shared.Enums;
using WelveLia.UserAuth;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace WelveLia.ApiControllers.Ai;

[ApiController]
[Authorize]
[CheckBlockedTokens]
[ProLicensedResource]
[Route("api/v0/maps/{mapId:guid}/branches/{branchId:guid}/ai-map")]
[Consumes("application/json")]
[Produces("application/json")]
[Tags("Ai Assistant API")]
public class AiMapApplyController : ControllerBase
{
    private readonly IAiMapApplyService _aiMapApplyService;

    public AiMapApplyController(IAiMapApplyService aiMapApplyService)
    {
        _aiMapApplyService = aiMapApplyService;
    }

    [HttpPost("apply")]
    [ActionAccessByPermission("ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey")]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Editor)]
    [ProducesResponseType(typeof(AiMapApplyResult), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status409Conflict)]
    public async Task<IActionResult> Apply(
        [FromRoute, ResourceId] Guid mapId,
        [FromRoute] Guid branchId,
        [FromBody] ApplyAiMapRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            // The target-typed new builds the service's first argument from the request's User
            // principal. Only AiMapApplyException is caught here; any other exception propagates.
            var result = await _aiMapApplyService.ApplyAsync(new(User), mapId, branchId, request, cancellationToken);
            return Ok(result);
        }
        catch (AiMapApplyException ex)
        {
            // Only InvalidMap maps to 400. For example, any other AiMapApplyRejection value yields
            // 409 Conflict.
            var statusCode = ex.Reason == AiMapApplyRejection.InvalidMap
                ? StatusCodes.Status400BadRequest
                : StatusCodes.Status409Conflict;

            // The exception's reason and error list travel in the ProblemDetails extensions, so
            // clients can tell rejection causes apart beyond the title text.
            return new ObjectResult(new ProblemDetails
            {
                Status = statusCode,
                Title = ex.Message,
                Extensions =
                {
                    ["reason"] = ex.Reason,
                    ["errors"] = ex.Errors
                }
            })
            {
                // The result's StatusCode is set to the same value as the body's Status, so the
                // HTTP status line and the problem body agree.
                StatusCode = statusCode
            };
        }
    }
}

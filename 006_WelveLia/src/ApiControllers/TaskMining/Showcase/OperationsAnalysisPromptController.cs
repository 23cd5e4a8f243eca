/*
 * Serves HTTP endpoints under api/v0/oa/prompts for listing naming prompts, saving an override for
 * a key and resetting a key to its default. Every action sits behind authorization, the pro
 * licence check and the same edit permission. Each handler delegates to PromptService. The two
 * writing handlers then write a security audit entry, and they do so only after the service call
 * returns, so a call that throws is never logged as a success. Only Save turns service exceptions
 * into HTTP status codes.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.TaskMining.Read.Prompts;

namespace WelveLia.ApiControllers.TaskMining.Showcase;

[ApiController]
[Authorize]
[ProLicensedResource]
[Tags("Operations Analysis Naming Prompts API")]
[Route("api/v0/oa/prompts")]
public class OperationsAnalysisPromptController : ControllerBase
{
    private readonly PromptService _promptService;
    private readonly ISecurityAuditService _securityAuditService;

    public OperationsAnalysisPromptController(PromptService promptService, ISecurityAuditService securityAuditService)
    {
        _promptService = promptService;
        _securityAuditService = securityAuditService;
    }

    [HttpGet]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsProcessSearchSettingsActionsEditKey")]
    [ProducesResponseType(typeof(IReadOnlyList<PromptDto>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetAll(CancellationToken cancellationToken)
    {
        IReadOnlyList<PromptDto> prompts = await _promptService.GetAllAsync(cancellationToken);
        return Ok(prompts);
    }

    [HttpPut("{key}")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsProcessSearchSettingsActionsEditKey")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> Save(string key, [FromBody] SavePromptRequest request, CancellationToken cancellationToken)
    {
        try
        {
            // A missing body or a null Text is passed on as an empty string, so the service, not
            // the controller, decides whether empty text is accepted.
            await _promptService.SaveAsync(key, request?.Text ?? string.Empty, cancellationToken);
            await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>()
            {
                Action = LoggableAction.Update,
                ActionResult = AuditOperationResult.Success,
                Resource = "NamingPromptOverride",
                ResourceId = key,
                Message = $"Naming prompt \"{key}\" saved"
            }, cancellationToken);
            return NoContent();
        }
        catch (KeyNotFoundException)
        {
            // A KeyNotFoundException from the service becomes 404 and skips the audit entry.
            return NotFound();
        }
        catch (ArgumentException ex)
        {
            // The exception message goes back to the client as the 400 body. This catch also
            // covers subclasses such as ArgumentNullException. KeyNotFoundException is not one of
            // them, so the two catches do not overlap.
            return BadRequest(ex.Message);
        }
    }

    [HttpDelete("{key}")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsProcessSearchSettingsActionsEditKey")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> Reset(string key, CancellationToken cancellationToken)
    {
        // Reset has no exception mapping, so any failure from ResetAsync propagates out of the
        // action instead of becoming a 404 or 400.
        await _promptService.ResetAsync(key, cancellationToken);
        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>()
        {
            Action = LoggableAction.Update,
            ActionResult = AuditOperationResult.Success,
            Resource = "NamingPromptOverride",
            ResourceId = key,
            Message = $"Naming prompt \"{key}\" reset to default"
        }, cancellationToken);
        return NoContent();
    }
}

/*
 * Serves search-setting endpoints under api/v0/oa/search-settings for reading and replacing an
 * application blacklist, listing blacklist candidates, and reading and setting a processing start
 * date. Every action requires the same edit permission and hands storage to SearchSettingsService.
 * The writing handlers add a security audit entry only after the service call returns. Dates cross
 * the HTTP boundary as yyyy-MM-dd strings inside ProcessingStartDto. They are formatted and parsed
 * with the invariant culture, so the server locale cannot change their shape.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.TaskMining.Read;
using WelveLia.TaskMining.Read.Dtos;

namespace WelveLia.ApiControllers.TaskMining.Showcase;

[ApiController]
[Authorize]
[ProLicensedResource]
[Tags("Operations Analysis Search Settings API")]
[Route("api/v0/oa/search-settings")]
public class OperationsAnalysisSearchSettingsController : ControllerBase
{
    private readonly SearchSettingsService _searchSettingsService;
    private readonly ISecurityAuditService _securityAuditService;

    public OperationsAnalysisSearchSettingsController(SearchSettingsService searchSettingsService, ISecurityAuditService securityAuditService)
    {
        _searchSettingsService = searchSettingsService;
        _securityAuditService = securityAuditService;
    }

    [HttpGet("blacklist")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsProcessSearchSettingsActionsEditKey")]
    [ProducesResponseType(typeof(IReadOnlyList<string>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetBlacklist(CancellationToken cancellationToken)
    {
        IReadOnlyList<string> processNames = await _searchSettingsService.GetBlacklistAsync(cancellationToken);
        return Ok(processNames);
    }

    [HttpPut("blacklist")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsProcessSearchSettingsActionsEditKey")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> ReplaceBlacklist([FromBody] IReadOnlyList<string> processNames, CancellationToken cancellationToken)
    {
        // A null list from the body is replaced by an empty one, so the service receives no names
        // and the audit message reports 0 items.
        IReadOnlyList<string> names = processNames ?? new List<string>();
        await _searchSettingsService.ReplaceBlacklistAsync(names, cancellationToken);
        // The logged count is names.Count as received, so a name sent twice is counted twice.
        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>()
        {
            Action = LoggableAction.Update,
            ActionResult = AuditOperationResult.Success,
            Resource = "ExcludedApplication",
            Message = $"Blacklist of applications updated ({names.Count} items)"
        }, cancellationToken);
        return NoContent();
    }

    [HttpGet("blacklist/candidates")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsProcessSearchSettingsActionsEditKey")]
    [ProducesResponseType(typeof(IReadOnlyList<BlacklistCandidate>), StatusCodes.Status200OK)]
    public async Task<IActionResult> Candidates([FromQuery] int limit, CancellationToken cancellationToken)
    {
        // limit is passed through unchecked. If the query parameter is absent it binds as 0, and
        // how 0 or a negative value is treated is left to the service.
        IReadOnlyList<BlacklistCandidate> candidates = await _searchSettingsService.GetCandidatesAsync(limit, cancellationToken);
        return Ok(candidates);
    }

    [HttpGet("processing-start")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsProcessSearchSettingsActionsEditKey")]
    [ProducesResponseType(typeof(ProcessingStartDto), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetProcessingStart(CancellationToken cancellationToken)
    {
        // The service works with a DateOnly; this controller alone owns the string form sent to
        // clients.
        DateOnly value = await _searchSettingsService.GetProcessingStartAsync(cancellationToken);
        // An explicit pattern with InvariantCulture yields a zero-padded year-month-day string,
        // which SetProcessingStart accepts back unchanged.
        return Ok(new ProcessingStartDto(value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)));
    }

    [HttpPut("processing-start")]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsProcessSearchSettingsActionsEditKey")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    public async Task<IActionResult> SetProcessingStart([FromBody] ProcessingStartDto body, CancellationToken cancellationToken)
    {
        // A null body and a null StartDate both fail here, because TryParseExact returns false for
        // a null string. DateTimeStyles.None also rejects surrounding whitespace.
        if (body is null || !DateOnly.TryParseExact(body.StartDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly value))
        {
            return BadRequest("startDate must be yyyy-MM-dd");
        }
        // The parsed DateOnly, not the raw string, is stored and then echoed in the audit message.
        await _searchSettingsService.SetProcessingStartAsync(value, cancellationToken);
        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>()
        {
            Action = LoggableAction.Update,
            ActionResult = AuditOperationResult.Success,
            Resource = "ProcessingStartRecord",
            Message = $"Processing start date set to {value:yyyy-MM-dd}"
        }, cancellationToken);
        return NoContent();
    }
}

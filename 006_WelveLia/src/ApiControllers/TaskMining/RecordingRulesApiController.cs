/*
 * Provides create, read, update and delete endpoints for recording rules, plus two read-only
 * helpers for the rule structure and the recorder filter catalog. Each action is a thin
 * pass-through to IRecordingRulesService. ActionAccessByPermission guards every action on top of
 * authentication and the licence filter: reads need the view permission key, and create, status
 * change, update and delete need the edit key. Several actions return DTOs directly rather than
 * IActionResult, and ASP.NET Core serializes those with a 200. The ProducesResponseType entries
 * for 400, 403 and 404 only describe the API and do not produce those statuses.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Application.DTOs.TaskRecorder.RecordingRules;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.InputModels.SecurityRules;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.ApiControllers.TaskMining;

[ApiController]
[Route("api/v0/recording-rules")]
[Authorize]
[ProLicensedResource]
[Tags("Task Recorder Recording Rule API")]
public class RecordingRulesApiController : ControllerBase
{
    /// <summary>
    /// Assigned once in the constructor. It is not readonly, but no action reassigns it.
    /// </summary>
    private IRecordingRulesService recordingRulesService;

    public RecordingRulesApiController(IRecordingRulesService recordingRulesService)
    {
        this.recordingRulesService = recordingRulesService;
    }

    [HttpGet]
    [ActionAccessByPermission("ModuleAdminSubModulesRecordingRulesPrefixModuleActionsViewKey")]
    [ProducesResponseType(typeof(List<RecordingRuleInfoDto>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetList(CancellationToken cancellationToken)
    {
        var result = await recordingRulesService.GetRules(cancellationToken);

        return Ok(result);
    }

    /// <summary>
    /// The id:guid constraint means a route segment that does not parse as a Guid does not match
    /// this action.
    /// </summary>
    [HttpGet("{id:guid}")]
    [ActionAccessByPermission("ModuleAdminSubModulesRecordingRulesPrefixModuleActionsViewKey")]
    [ProducesResponseType(typeof(RecordingRuleDetailDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public async Task<RecordingRuleDetailDto> GetById(Guid id, CancellationToken cancellationToken)
    {
        var result = await recordingRulesService.GetRuleById(id, cancellationToken);

        return result;
    }

    [HttpGet("structure")]
    [ActionAccessByPermission("ModuleAdminSubModulesRecordingRulesPrefixModuleActionsViewKey")]
    [ProducesResponseType(typeof(RecordingRuleStructureDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    public RecordingRuleStructureDto GetStructure(CancellationToken cancellationToken)
    {
        // This action is synchronous: the service returns the DTO directly, and nothing is awaited
        // here.
        var result = recordingRulesService.GetStructure(cancellationToken);

        return result;
    }

    [HttpGet("policy-filter-recorders")]
    [ActionAccessByPermission("ModuleAdminSubModulesRecordingRulesPrefixModuleActionsViewKey")]
    [ProducesResponseType(typeof(RecorderFilterDto), StatusCodes.Status200OK)]
    public async Task<RecorderFilterDto> GetUsersFilterCatalog(CancellationToken cancellationToken = default)
    {
        // The service call takes no arguments, so only the route and the permission check shape
        // this request.
        var result = await recordingRulesService.GetRecordersFilter();

        return result;
    }

    [HttpPost]
    [ActionAccessByPermission("ModuleAdminSubModulesRecordingRulesPrefixModuleActionsEditKey")]
    [ProducesResponseType(typeof(Guid), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    public async Task<Guid> Create([FromBody] CreateRecordingRuleDto request, CancellationToken cancellationToken)
    {
        var result = await recordingRulesService.CreateRule(request, cancellationToken);

        return result;
    }

    [HttpPut("{id:guid}/status")]
    [ActionAccessByPermission("ModuleAdminSubModulesRecordingRulesPrefixModuleActionsEditKey")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> UpdateStatus(Guid id, [FromBody] ChangeStatusRequest request, CancellationToken cancellationToken)
    {
        // Only the Enable flag of ChangeStatusRequest is read. Success returns 204 with no body,
        // whereas Update and Delete return an empty 200.
        await recordingRulesService.UpdateRuleStatus(id, request.Enable, cancellationToken);

        return NoContent();
    }

    [HttpPut("{id:guid}")]
    [ActionAccessByPermission("ModuleAdminSubModulesRecordingRulesPrefixModuleActionsEditKey")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> Update(Guid id, [FromBody] CreateRecordingRuleDto request, CancellationToken cancellationToken)
    {
        // Update reuses CreateRecordingRuleDto as its payload, and the route id selects the rule
        // to change.
        await recordingRulesService.UpdateRule(id, request, cancellationToken);

        return Ok();
    }

    [HttpDelete("{id:guid}")]
    [ActionAccessByPermission("ModuleAdminSubModulesRecordingRulesPrefixModuleActionsEditKey")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Delete(Guid id, CancellationToken cancellationToken)
    {
        await recordingRulesService.DeleteRule(id, cancellationToken);

        return Ok();
    }
}

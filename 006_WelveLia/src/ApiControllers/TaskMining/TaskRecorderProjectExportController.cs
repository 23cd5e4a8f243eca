/*
 * Turns a task recorder project into process-map output over HTTP under
 * api/v0/task-recorder-project-export, where each action's ActionName fills the [action] token,
 * giving paths such as export-to-canvas or event-log/count. Export and preview share
 * ITaskRecorderExportService and the same DIRECT or ALGORITHMIC branch. Export runs the service
 * with preview off and discards its result. Preview runs it with preview on and returns the
 * CompiledMap after giving its connectors ids. The event-log actions take a body dto and return
 * either a file or a process count.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.ApiControllers.TaskMining;

/// <summary>
/// Provides API endpoints for exporting task recorder projects using various methods, including direct and
/// algorithmic export types.
/// </summary>
/// <remarks>This controller handles requests to preview and export task recorder process information in different formats.
/// It requires a valid Pro license and appropriate permissions for both preview and export actions. Only requests with
/// recognized export types are supported; others result in a bad request response. All endpoints return standard HTTP
/// status codes and may include cancellation support for long-running operations.</remarks>
[ApiController]
[Tags("Task Recorder Project Export API")]
[Route("api/v0/task-recorder-project-export/[action]")]
[Authorize]
[ProLicensedResource]
public class TaskRecorderProjectExportController : ControllerBase
{
    private readonly ITaskRecorderExportService _exportService;

    public TaskRecorderProjectExportController(ITaskRecorderExportService exportService)
    {
        _exportService = exportService;
    }

    /// <summary>
    /// This action uses the spaces create permission key, while every other action uses the task
    /// mining key, so exporting needs a different grant than previewing.
    /// </summary>
    [HttpPost]
    [ActionName("export-to-canvas")]
    [ActionAccessByPermission("ModuleProcessMapFunctionsSpacesActionsCreateKey")]
    public async Task<ActionResult> ExportProject([FromQuery] TaskRecorderProjectExportParametersModel parametersModel,
        CancellationToken cancellationToken)
    {
        // ExportType is compared as an exact, case-sensitive string. Any other value, null
        // included, matches no case and falls through to the BadRequest below.
        switch (parametersModel.ExportType)
        {
            case "DIRECT":
                // The CompiledMap the service returns is not used here, since only completion
                // matters. The user passed to the service is built from the current request's User
                // principal.
                await _exportService.ExportDirectProject(parametersModel, new UserDto(User), isPreviewMode: false,
                    cancellationToken);
                return Ok();
            case "ALGORITHMIC":
                await _exportService.ExportCompiledBpmn(parametersModel, new UserDto(User), isPreviewMode: false,
                    cancellationToken);
                return Ok();
        }

        return BadRequest(
            "Invalid export type");
    }

    [HttpGet]
    [ActionName("generate-preview")]
    [ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
    public async Task<ActionResult> PreviewExportProject(
        [FromQuery] TaskRecorderProjectExportParametersModel parametersModel,
        CancellationToken cancellationToken)
    {
        // The variable is declared without a value; every case either assigns it or returns, which
        // satisfies definite assignment before the Ok below.
        CompiledMap result;
        switch (parametersModel.ExportType)
        {
            // On the direct path every connector id is overwritten, even ones that are not empty,
            // so no id set by the service reaches the client.
            case "DIRECT":
                result = await _exportService.ExportDirectProject(parametersModel, new UserDto(User), isPreviewMode: true,
                    cancellationToken);
                
                //This change prevents BPMN objects from having colliding ids
                foreach(var connector in result.Connectors){
                    //Each connector needs to have a different random ID for bpmn to string to work.
                    connector.Id = Guid.NewGuid();
                }
                break;
            case "ALGORITHMIC":
                result = await _exportService.ExportCompiledBpmn(parametersModel, new UserDto(User), isPreviewMode: true,
                    cancellationToken);
                
                //This change prevents BPMN objects from having collifing ids
                foreach(var connector in result.Connectors){
                    // On the algorithmic path, ids the service already set are kept and only
                    // Guid.Empty ones are filled. For example, connectors with ids A, empty and
                    // empty end up as A plus two fresh Guids.
                    if( connector.Id == Guid.Empty)
                        connector.Id = Guid.NewGuid();
                }
                // Each connector needs to have a different random ID for `BpmnSerializer.ToString` to work.
                break;
            default:
                return BadRequest("Invalid export type");
        }

        // The map goes out as JSON with its connector ids already rewritten in place on the
        // returned object.
        return Ok(result);
    }

    [HttpPost]
    [ActionName("event-log")]
    [ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
    public async Task<ActionResult> GetEventLogFromProject([FromBody] ExportEventLogRequestDto requestDto)
    {
        var eventLog = await _exportService.ExportEventLog(requestDto);
        // Only Csv selects text/csv, and every other Format value falls back to the xlsx content
        // type.
        var contentType = requestDto.Format == ExportEventLogFormat.Csv
            ? "text/csv"
            : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        // No download name is passed, so the response carries the bytes and content type without a
        // filename.
        return File(eventLog, contentType);
    }

    [HttpPost]
    [ActionName("event-log/count")]
    [ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
    public async Task<ActionResult<int>> CountEventLogProcesses([FromBody] ExportEventLogRequestDto requestDto)
    {
        // This action accepts the same dto type as the event-log action and returns only the
        // service's count as the body.
        var count = await _exportService.CountEventLogProcesses(requestDto);
        return Ok(count);
    }
}

/*
 * Exposes HTTP endpoints for universal task-recorder projects, and each one hands its inputs
 * straight to ITaskRecorderUniversalService. Through these endpoints clients start and cancel
 * markup, read paged processes, actions, logs and monitors, and add or remove recorders. The list
 * endpoints return only the service's Items, mapped to view models, together with its totalCount,
 * so a client gets one page and the count the service reports. Authorization and the Pro licence
 * attribute apply to the whole class, and some actions add a base-licence or named-permission
 * check.
 */
using MapsterMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.Interfaces;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.ApiControllers.TaskMining;

[ApiController]
[Tags("Task Recorder Universal Records API")]
[Authorize]
[ProLicensedResource]
[Route("api/v0/task-recorder-universal/[action]")]
public class TaskRecorderUniversalController : ControllerBase
{
    private readonly IMapper _mapper;
    private readonly ITaskRecorderUniversalService _taskRecorderUniversalService;

    public TaskRecorderUniversalController(
        IMapper mapper, ITaskRecorderUniversalService taskRecorderUniversalService)
    {
        _mapper = mapper;

        _taskRecorderUniversalService = taskRecorderUniversalService;
    }

    /// <summary>
    /// markupType has no binding attribute, so under ApiController conventions this simple enum is
    /// bound from the query or route and not from the body. The third argument to
    /// QueueSearchProcesses is fixed at true, so callers cannot choose it.
    /// </summary>
    [HttpPost]
    [ActionName("start-markup")]
    [BaseLicensedResource]
    public async Task<ActionResult> ManualStartMarkup([FromQuery] Guid projectId, [FromQuery] Guid[] logIds,
        MarkupType markupType)
    {
        // returns 200 OK status immediately to indicate that the work has been successfully queued;

        await _taskRecorderUniversalService.QueueSearchProcesses(projectId, logIds, true, markupType);

        return Ok();
    }

    [HttpPost]
    [ActionName("cancel-markup")]
    [BaseLicensedResource]
    public async Task<ActionResult> CancelMarkup([FromQuery] Guid? projectId, [FromQuery] Guid[] logIds)
    {
        // projectId is the only nullable id in this controller, so a request without it stops here
        // with 400 before any service call.
        if (!projectId.HasValue) return BadRequest();

        // When logIds has at least one element, only those logs go to CancelUniversalLogMarkup. A
        // null or empty array falls through to QueueCancelMarkup with only the project id, so
        // projectId=P with no logIds calls QueueCancelMarkup(P).
        if (logIds is { Length: > 0 })
            await _taskRecorderUniversalService.CancelUniversalLogMarkup(projectId.Value, logIds);
        else
            await _taskRecorderUniversalService.QueueCancelMarkup(projectId.Value);

        return Ok();
    }

    [HttpGet]
    [ActionName("process-stats")]
    public async Task<ActionResult> GetUniversalProjectProcessStats([FromQuery] Guid projectId, [FromQuery] EvvivioTableFilter? filter = null)
    {
        // A null filter is passed on unchanged, so the service decides what an unfiltered request
        // returns.
        var processList = await _taskRecorderUniversalService.GetUniversalProjectProcess(projectId, filter);

        // Data plus Total is the response shape shared with process-actions and logs; clients use
        // Total for paging.
        return Ok(new
        {
            Data = _mapper.Map<List<UniversalRecorderProcessViewModel>>(processList.Items),
            Total = processList.totalCount
        });
    }

    [HttpGet]
    [ActionName("process-actions")]
    public async Task<ActionResult> GetProcessActions([FromQuery] Guid processId, [FromQuery] EvvivioTableFilter? filter = null)
    {
        var processActions = await _taskRecorderUniversalService.GetUnversalRecorderProcessActions(processId, filter);

        return Ok(new
        {
            Data = _mapper.Map<List<UniversalRecorderLogActionViewModel>>(processActions.Items),
            Total = processActions.totalCount
        });
    }

    [HttpGet]
    [ActionName("action-events")]
    public async Task<ActionResult> GetProcessActionEvents(Guid actionId)
    {
        // The events are returned as the service gives them, with no view-model mapping.
        var events = await _taskRecorderUniversalService.GetUnversalRecorderProcessActionEvents(actionId);

        return Ok(events);
    }

    [HttpGet] 
    [ActionName("logs")]
    public async Task<ActionResult> GetUniversalProjectLogs(Guid projectId, [FromQuery] EvvivioTableFilter? filter = null)
    {
        var logsList = await _taskRecorderUniversalService.GetUniversalLogs(projectId, filter);

        return Ok(new
        {
            Data = _mapper.Map<List<UniversalLogViewModel>>(logsList.Items),
            Total = logsList.totalCount
        });
    }

    [HttpGet]
    [ActionName("monitors-list")]
    [ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
    public async Task<ActionResult> GetRecordersList([FromQuery] Guid projectId, [FromQuery] TaskRecorderFilter? filter = null)
    {
        // This result is also returned unmapped, and only callers with the view permission key
        // reach this action.
        var recordersList = await _taskRecorderUniversalService
            .GetUniversalProjectMonitors(projectId, filter);

        return Ok(recordersList);
    }

    [HttpGet]
    [ActionName("check-change-markup-type")]
    public async Task<ActionResult> GetChangeProjectMarkupTypeAvailability(Guid projectId)
    {
        var result = await _taskRecorderUniversalService.GetChangeProjectMarkupTypeAvailability(projectId);

        return Ok(result);
    }

    [HttpPut]
    [ActionName("projects-recorders")]
    public async Task<ActionResult> UpdateProjectRecorders([FromQuery] Guid[] projectId,
        [FromQuery] int[] recorderIds)
    {
        // This action takes projectId as an array, so one call can add the same recorders to
        // several projects, while the delete action takes a single project.
        await _taskRecorderUniversalService.AddProjectRecorders(projectId, recorderIds);

        return Ok();
    }

    [HttpDelete]
    [ActionName("projects-recorders")]
    public async Task<ActionResult> RemoveProjectRecorders([FromQuery] Guid projectId, [FromQuery] int[] recorderIds)
    {
        await _taskRecorderUniversalService.RemoveProjectRecorders(projectId, recorderIds);

        return Ok();
    }
}

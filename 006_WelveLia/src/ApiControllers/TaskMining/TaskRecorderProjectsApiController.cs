/*
 * Exposes HTTP endpoints for task recorder projects. They cover listing, details, create, copy,
 * update, archive, restore and delete, search settings, series import, action and task removal,
 * FTE estimates, document export, markup queueing and process graph and map retrieval. Most
 * actions bind route, query or body values, sometimes build a UserDto from the request's claims
 * principal, await one injected service and wrap its result in an HTTP response. The project
 * service serves most routes, while the estimate, export and project-log services handle FTE,
 * export and markup work. The FTE-by-map action is the one place where several service calls are
 * chained, each feeding the next.
 */
using WelveLia.Application.DTOs.ProcessModeling.Map;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.InputModels;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.Estimate;
using WelveLia.ViewModels.TaskRecorder;
using MapsterMapper;

using ActionAccessPermission = WelveLia.Shared.Constants.AccessRulesConstants.PermissionsKeys;

namespace WelveLia.ApiControllers.TaskMining;

/// <summary>
/// The [action] token in the route is replaced by each method's ActionName. ActionName("")
/// therefore maps an action to the bare api/v0/task-recorder-projects/ path, where the HTTP verb
/// alone picks list, create, update or delete. [Authorize] and [ProLicensedResource] sit on the
/// class, so they apply to every action on top of each action's own access attribute.
/// </summary>
[ApiController]
[Tags("Task Recorder Projects API")]
[Route("api/v0/task-recorder-projects/[action]")]
[Authorize]
[ProLicensedResource]
public class TaskRecorderProjectsApiController : ControllerBase
{
    /// <summary>
    /// The project service carries most endpoints. The estimate service is used only by the FTE
    /// actions, the export service only by the two export actions, and the log service only by the
    /// markup actions; the mapper is used only by the FTE-by-map action.
    /// </summary>
    private readonly ITaskRecorderExportService _exportService;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    private readonly IMapper _mapper;
    private readonly IProcessEstimateService _processEstimateService;
    private readonly ITaskRecorderProjectLogService _projectLogService;
    private readonly ITaskRecorderProjectService _projectService;

    /// <summary>
    /// ASP.NET Core creates a controller per request, so these injected services are held only for
    /// that one request.
    /// </summary>
    public TaskRecorderProjectsApiController(ITaskRecorderProjectService projectService,
        IProcessEstimateService processEstimateService, IMapper mapper,
        IStringLocalizer<SharedResource> localizerShared, ITaskRecorderExportService exportService,
        ITaskRecorderProjectLogService projectLogService)
    {
        _projectService = projectService;
        _processEstimateService = processEstimateService;
        _mapper = mapper;
        _localizerShared = localizerShared;
        _exportService = exportService;
        _projectLogService = projectLogService;
    }

    /// <summary>
    /// ActionAccessByPermission receives the permission constant's member name through nameof, not
    /// the constant's value.
    /// </summary>
    [HttpGet]
    [ActionName("")]
    [ActionAccessByPermission(nameof(ActionAccessPermission.ModuleTaskMiningPrefixModuleActionsViewKey))]
    public async Task<ActionResult> GetProjects(CancellationToken cToken)
    {
        // The UserDto is built from the current request's ClaimsPrincipal so the service receives
        // the calling user.
        var userDto = new UserDto(User);
        var result = await _projectService.GetTaskRecorderProjectsList(userDto, cToken);
        return Ok(result);
    }

    [HttpGet]
    [ActionName("short-list")]
    [ActionAccessByPermission(nameof(ActionAccessPermission.ModuleTaskMiningPrefixModuleActionsViewKey))]
    public async Task<ActionResult> GetProjectsShortList(CancellationToken cToken)
    {
        var userDto = new UserDto(User);
        var result = await _projectService.GetTaskRecorderProjectsShortList(userDto, cToken);
        return Ok(result);
    }

    [HttpGet]
    [ActionName("projects-by-map")]
    [ActionAccessByPermission(nameof(ActionAccessPermission.ModuleTaskMiningPrefixModuleActionsViewKey))]
    public async Task<ActionResult> GetProjectsByMapId([FromQuery] Guid mapId, CancellationToken cToken)
    {
        // Unlike the list endpoints, no UserDto is passed here, so the service gets only the map
        // id from the query string.
        var result = await _projectService.GetProjectsByMapId(mapId, cToken);
        return Ok(result);
    }

    [HttpGet]
    [ActionName("details")]
    [ResourceAccess(AccessRuleResourceType.TaskRecorderProject, AccessRole.Reader)]
    public async Task<ActionResult> GetProjectDetails([ResourceId] Guid projectId, CancellationToken cToken)
    {
        var userDto = new UserDto(User);
        var result = await _projectService.GetTaskRecorderProjectDetails(projectId, userDto, cToken);
        return Ok(result);
    }

    [HttpGet]
    [ActionName("check-name-unique")]
    [ActionAccessByPermission(nameof(ActionAccessPermission.ModuleTaskMiningFunctionsTaskRecorderProjectsActionsCreateKey))]
    public async Task<ActionResult> CheckProjectNameUnique(
        [FromQuery] CheckProjectNameUniqueRequest checkProjectNameRequest,
        CancellationToken cToken)
    {
        // Both values come from query-string fields bound onto the request object, and the
        // service's result is returned unchanged as the 200 body.
        var result = await _projectService.IsProjectNameUniqueAsync(
            checkProjectNameRequest.ProjectName,
            checkProjectNameRequest.ProjectId,
            cToken);
        return Ok(result);
    }

    [HttpPost]
    [ActionName("")]
    [ActionAccessByPermission(nameof(ActionAccessPermission.ModuleTaskMiningFunctionsTaskRecorderProjectsActionsCreateKey))]
    public async Task<ActionResult> AddProject([FromBody] CreateTaskRecorderProjectRequest projectRequest,
        CancellationToken cToken)
    {
        // POST on the bare route creates a project and returns the Guid produced by the service as
        // the response body.
        var guid = await _projectService.CreateProject(projectRequest, cToken);
        return Ok(guid);
    }

    [HttpPost]
    [ActionName("copy")]
    [ActionAccessByPermission(nameof(ActionAccessPermission.ModuleTaskMiningFunctionsTaskRecorderProjectsActionsCreateKey))]
    public async Task<ActionResult> CreateCopyOfProject([FromBody] CreateOfCopyTaskRecorderProjectRequest projectRequest,
        CancellationToken cToken)
    {
        // Copying uses its own request type and route, but the same Create permission as a new
        // project.
        var guid = await _projectService.CopyTaskRecorderProjectAsync(projectRequest, cToken);
        return Ok(guid);
    }

    /// <summary>
    ///     Update project Info
    /// </summary>
    /// <returns>Update Project</returns>
    [HttpPut]
    [ActionName("")]
    [ResourceAccess(AccessRuleResourceType.TaskRecorderProject, AccessRole.Editor)]
    public async Task<ActionResult> UpdateProject([FromBody] CreateTaskRecorderProjectRequest projectRequest,
        CancellationToken cToken)
    {
        // PUT on the bare route reuses the create request type, and the service result is echoed
        // back.
        var result = await _projectService.UpdateTaskRecordProject(projectRequest, cToken);

        return Ok(result);
    }

    #region SearchSettings

    /// <summary>
    ///     Get search settings for a project
    /// </summary>
    /// <param name="projectId">Project id</param>
    /// <param name="cToken">Cancellation token</param>
    /// <returns>Project search settings</returns>
    [HttpGet]
    [ActionName("search-settings")]
    [ResourceAccess(AccessRuleResourceType.TaskRecorderProject, AccessRole.Reader)]
    public async Task<ActionResult> GetProjectSearchSettings([FromQuery][ResourceId] Guid projectId,
        CancellationToken cToken)
    {
        var settings = await _projectService.GetProjectSearchSettings(projectId, cToken);
        return Ok(settings);
    }

    /// <summary>
    ///     Update search settings for a project
    /// </summary>
    /// <param name="projectId">Project id</param>
    /// <param name="request">Search settings</param>
    /// <param name="cToken">Cancellation token</param>
    [HttpPut]
    [ActionName("search-settings")]
    [ResourceAccess(AccessRuleResourceType.TaskRecorderProject, AccessRole.Editor)]
    public async Task<ActionResult> UpdateProjectSearchSettings([FromQuery][ResourceId] Guid projectId,
        [FromBody] SaveProjectSearchSettingsRequest request,
        CancellationToken cToken)
    {
        // The settings are bound from the body while the project id comes from the query, and an
        // empty 200 is returned.
        await _projectService.UpdateProjectSearchSettings(projectId, request, cToken);
        return Ok();
    }

    #endregion

    [HttpPost]
    [ActionName("dashboard-url")]
    [ResourceAccess(AccessRuleResourceType.TaskRecorderProject, AccessRole.Editor)]
    public async Task<ActionResult> UpdateProjectDashboardUrl([FromBody] UpdateTaskRecorderProjectDashboardUrl projectRequest,
        CancellationToken cToken)
    {
        // This update is a POST on its own route rather than a PUT on the bare path.
        await _projectService.UpdateProjectDashboardUrl(projectRequest, cToken);

        return Ok();
    }

    [HttpPost]
    [ActionName("import")]
    [ResourceAccess(AccessRuleResourceType.TaskRecorderProject, AccessRole.Editor)]
    public async Task<ActionResult> ImportSeriesIntoProject([FromQuery][ResourceId] Guid projectId, [FromQuery] int seriesId)
    {
        // The series is identified by an int while the project is a Guid, and the imported project
        // returned by the service is sent back.
        var project = await _projectService.ImportTaskRecordSeriesToProject(projectId, seriesId);
        return Ok(project);
    }

    [HttpPost]
    [ActionName("archive")]
    [ResourceAccess(AccessRuleResourceType.TaskRecorderProject, AccessRole.Editor)]
    public async Task<ActionResult> ArchiveProject([ResourceId] Guid id)
    {
        await _projectService.ArchiveTaskRecordProject(id);
        return Ok();
    }

    [HttpPost]
    [ActionName("restore-archived")]
    [ResourceAccess(AccessRuleResourceType.TaskRecorderProject, AccessRole.Editor)]
    public async Task<ActionResult> RestoreArchivedProject([ResourceId] Guid id)
    {
        await _projectService.RestoreArchivedTaskRecordProject(id);
        return Ok();
    }

    /// <summary>
    ///     Delete project
    /// </summary>
    [HttpDelete]
    [ActionName("")]
    [ResourceAccess(AccessRuleResourceType.TaskRecorderProject, AccessRole.Editor)]
    public async Task<ActionResult> DeleteProject([ResourceId] Guid id)
    {
        await _projectService.DeleteTaskRecordProject(id);
        return Ok();
    }

    [HttpPost]
    [ActionName("action-templates")]
    [ActionAccessByPermission(nameof(ActionAccessPermission.ModuleTaskMiningPrefixModuleActionsViewKey))]
    public async Task<ActionResult> GetProjectActions(Guid projectId, [FromBody] List<string> masksForMatch = null)
    {
        var projectActions = await _projectService.GetProjectActions(projectId, masksForMatch);
        return Ok(projectActions);
    }

    /// <summary>
    ///     Get project systems
    /// </summary>
    [HttpGet]
    [ActionName("systems")]
    [ActionAccessByPermission(nameof(ActionAccessPermission.ModuleTaskMiningPrefixModuleActionsViewKey))]
    public async Task<ActionResult> GetProjectSystems(Guid projectId)
    {
        // projectId binds from the query string, and the systems list from the service is returned
        // directly.
        var projectSystems = await _projectService.GetProjectSystems(projectId);
        return Ok(projectSystems);
    }

    /// <summary>
    ///     Get unique process names defined in project logs
    /// </summary>
    [HttpGet]
    [ActionName("log-process-names")]
    [ActionAccessByPermission(nameof(ActionAccessPermission.ModuleTaskMiningPrefixModuleActionsViewKey))]
    public async Task<ActionResult> GetProjectLogProcessNames(Guid projectId, CancellationToken cToken)
    {
        // Only this action and the list endpoints pass a cancellation token to the project service
        // among the read endpoints that take a bare projectId.
        var names = await _projectService.GetProjectLogProcessNames(projectId, cToken);
        return Ok(names);
    }

    /// <summary>
    /// Delete project action
    /// </summary>
    [HttpDelete]
    [ActionName("action")]
    [ResourceAccess(AccessRuleResourceType.TaskRecorderProject, AccessRole.Editor)]
    public async Task<ActionResult> DeleteProjectAction([FromQuery][ResourceId] Guid projectId, Guid actionId)
    {
        // The project id is explicitly from the query, and actionId binds there too by inference
        // for simple types.
        await _projectService.DeleteProjectAction(projectId, actionId);
        return Ok();
    }

    [HttpDelete]
    [ActionName("task")]
    [ResourceAccess(AccessRuleResourceType.TaskRecorderProject, AccessRole.Editor)]
    public async Task<ActionResult> DeleteProjectTask([FromQuery][ResourceId] Guid projectId, [FromQuery] int seriesId)
    {
        // A task is removed by the int id of its series within the project.
        await _projectService.DeleteProjectTask(projectId, seriesId);
        return Ok();
    }

    /// <summary>
    ///     Get FTE precalculations for project
    /// </summary>
    [HttpGet]
    [ActionName("fte-precalculations")]
    [ActionAccessByPermission(nameof(ActionAccessPermission.ModuleTaskMiningPrefixModuleActionsViewKey))]
    public async Task<ActionResult> GetFteProjectPrecalculations(Guid projectId)
    {
        // The precalculations come from the project service, while the estimate route just below
        // uses the estimate service.
        var precalculations = await _projectService.GetFteProjectPrecalculations(projectId);

        return Ok(precalculations);
    }

    /// <summary>
    ///     Get FTE process estimate for project
    /// </summary>
    [HttpGet]
    [ActionName("fte-process")]
    [ActionAccessByPermission(nameof(ActionAccessPermission.ModuleTaskMiningPrefixModuleActionsViewKey))]
    public async Task<ActionResult> GetFteProcessEstimate(Guid projectId)
    {
        // This is the same base estimate that the by-map action later extends.
        var estimate = await _processEstimateService.GetFteProcessEstimate(projectId);
        return Ok(estimate);
    }

    /// <summary>
    ///     Get completed export nodes data.
    /// </summary>
    [HttpGet]
    [ActionName("export-nodes-data")]
    [ActionAccessByPermission(nameof(ActionAccessPermission.ModuleTaskMiningPrefixModuleActionsViewKey))]
    public async Task<ActionResult> GetCompletedExportNodesData(Guid projectId, CancellationToken ct = default)
    {
        // The user is built inline, and ct defaults so the action can be called without a token.
        var mapDtos = await _exportService.GetCompletedExportNodesData(projectId, new UserDto(User), ct);
        return Ok(mapDtos);
    }

    /// <summary>
    ///     Export DAS document.
    /// </summary>
    /// <param name="dto">DAS template request data.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>DAS document as a stream.</returns>
    [HttpPost]
    [ActionName("export-das-template")]
    [ActionAccessByPermission(nameof(ActionAccessPermission.ModuleTaskMiningPrefixModuleActionsViewKey))]
    public async Task<IActionResult> GetExportDas([FromBody] ExportDasDto dto,
        CancellationToken cancellationToken)
    {
        var document = await _exportService.ExportDas(dto, cancellationToken);
        // Passing a download name makes the response an attachment; for example a FileName of
        // "Report" is downloaded as "Report.docx".
        return File(document, "application/msword", dto.FileName + ".docx");
    }

    /// <summary>
    ///     Get FTE process estimate for project by map id
    /// </summary>
    [HttpGet]
    [ActionName("fte-process-by-map-id")]
    public async Task<ActionResult> GetFteProcessEstimateByMapId(Guid mapId, CancellationToken cancellationToken)
    {
        // Only the first project linked to the map is used. When no project exists, the action
        // ends with 204 and no body instead of an error.
        var project = await _projectService.GetFirstProjectByMapId(mapId, cancellationToken);
        if (project is null)
        {
            return NoContent();
        }

        // The base estimate must exist before the extended one is built from it.
        var fteEstimate = await _processEstimateService.GetFteProcessEstimate(project.Id, cancellationToken);

        // The action count is the second input the extended estimate needs.
        var actionsCount = await _projectService.GetProjectActionsCount(project.Id, cancellationToken);

        // This call combines the base estimate, the project id and the action count, so it has to
        // wait for both earlier awaits.
        var extendedFteProcessEstimate =
            await _processEstimateService.GetExtendedFteProcessEstimateByProjectId(fteEstimate, project.Id,
                actionsCount, cancellationToken);
        // The domain result is mapped to a view model before it is returned, the only mapping done
        // in this controller.
        return Ok(_mapper.Map<ExtendedFteEstimateViewModel>(extendedFteProcessEstimate));
    }

    [HttpPost]
    [ActionName("fte-process")]
    [ResourceAccess(AccessRuleResourceType.TaskRecorderProject, AccessRole.Editor)]
    public async Task<ActionResult> AddFteProcessEstimate(AddFteProcessEstimateRequest processEstimate)
    {
        // With no source attribute, [ApiController] infers that this complex parameter binds from
        // the request body.
        await _processEstimateService.AddFteEstimate(processEstimate);
        return Ok();
    }

    /// <summary>
    ///     Launches markup actions with tasks for the entire project or for the specified log.
    /// </summary>
    /// <param name="projectId">The project ID.</param>
    /// <param name="logId">The log ID.</param>
    [HttpPost]
    [ActionName("start-markup")]
    [ResourceAccess(AccessRuleResourceType.TaskRecorderProject, AccessRole.Editor)]
    public async Task<ActionResult> StartMarkupInProject([FromQuery][ResourceId] Guid? projectId = default, [FromQuery] Guid? logId = default)
    {
        // logId takes precedence, so when both ids are given only that log is queued. When neither
        // is given nothing is queued, and the call still returns 200.
        if (logId is not null)
        {
            await _projectLogService.QueueMarkTasksInLog(logId.Value);
        }
        else if (projectId is not null)
        {
            // This queues markup for every log of the project, not for a single log.
            await _projectLogService.QueueMarkTasks(projectId.Value);
        }

        return Ok();
    }

    /// <summary>
    ///     Cancel project markup.
    /// </summary>
    /// <param name="projectId">The project ID.</param>
    [HttpPost]
    [ActionName("cancel-markup")]
    [ResourceAccess(AccessRuleResourceType.TaskRecorderProject, AccessRole.Editor)]
    public ActionResult CancelMarkupInProject([FromQuery][ResourceId] Guid projectId)
    {
        // This action is synchronous, and whatever the cancel call returns is sent as the response
        // body.
        return Ok(_projectLogService.CancelMarkupProject(projectId));
    }

    /// <summary>
    ///     Get status of the markup for the entire project.
    /// </summary>
    /// <param name="projectId">The project ID.</param>
    [HttpGet]
    [ActionName("markup-status")]
    [ResourceAccess(AccessRuleResourceType.TaskRecorderProject, AccessRole.Reader)]
    public ActionResult<string> GetMarkupStatusInProject([FromQuery][ResourceId] Guid projectId)
    => Ok(_projectLogService.GetMarkupProjectStatus(projectId));

    /// <summary>
    ///     Gets the aggregated process graph for the project and specified parameters.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="request">The project graph request.</param>
    [HttpGet]
    [ActionName("{projectId}/process-graph")]
    [ResourceAccess(AccessRuleResourceType.TaskRecorderProject, AccessRole.Reader)]
    public async Task<ActionResult> GetProjectProcessGraph([FromRoute][ResourceId] Guid projectId, [FromQuery] ProcessGraphRequest request, CancellationToken cToken)
    {
        // Because ActionName contains {projectId}, the final path is
        // api/v0/task-recorder-projects/{projectId}/process-graph. projectId is read from the path
        // and the graph parameters from the query string.
        var result = await _projectService.GetProjectProcessGraph(projectId, request, cToken);

        return Ok(result);
    }

    /// <summary>
    ///     Gets the aggregated process maps for the project.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    [HttpGet]
    [ActionName("{projectId}/process-maps")]
    [ResourceAccess(AccessRuleResourceType.TaskRecorderProject, AccessRole.Reader)]
    public async Task<ActionResult> GetProjectProcessMaps([FromRoute][ResourceId] Guid projectId, CancellationToken cToken)
    {
        // This uses the same route-parameter pattern as the process graph and needs only the
        // project id.
        var result = await _projectService.GetProjectProcessMap(projectId, cToken);

        return Ok(result);
    }

    /// <summary>
    /// Link action catalog to project
    /// </summary>
    /// <param name="projectId">The project id</param>
    /// <param name="dto">Data to link</param>
    [HttpPost]
    [ActionName("{projectId}/link-action-catalog")]
    [ResourceAccess(AccessRuleResourceType.TaskRecorderProject, AccessRole.Editor)]
    public async Task<ActionResult> LinkActionCatalog([FromRoute][ResourceId] Guid projectId, [FromQuery] LinkCatalogToProjectDto dto, CancellationToken cToken)
    {
        // The link data is bound from query-string fields, and success returns 204 rather than the
        // empty 200 used by the other updates.
        await _projectService.LinkActionCatalogAsync(projectId, dto, cToken);
        return NoContent();
    }
}

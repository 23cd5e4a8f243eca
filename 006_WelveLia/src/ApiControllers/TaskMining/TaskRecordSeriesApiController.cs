/*
 * Manages task record series under api/v0/tr: listing the series for the current user, creating
 * one, updating one and deleting one. Create and update both accept CreateTaskRecordSeriesModel,
 * which Mapster converts to the TaskRecordSeries entity before ITaskRecordSeriesService handles
 * it. Listing and creating are gated by permission names. Update and delete use ResourceAccess on
 * the TaskRecordSeries resource type with the Editor role.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Mapster;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.ViewModels.TaskRecorder;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Models.EVVIVIOTaskRecorder;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using Swashbuckle.AspNetCore.Annotations;
using IMapper = MapsterMapper.IMapper;
using WelveLia.Infrastructure.Auth.ActionFilters;

using PermissionsList = WelveLia.Shared.Constants.AccessRulesConstants.PermissionsKeys;

namespace WelveLia.ApiControllers.TaskMining
{
  [Tags("Task Record Series API")]
  [ApiController]
  [Authorize]
  [ProLicensedResource]
  [Route("api/v0/tr/[action]")]
  public class TaskRecordSeriesApiController : ControllerBase
  {
    private readonly ITaskRecordSeriesService _taskRecordSeriesService;
    private readonly IMapper _mapper;

    public TaskRecordSeriesApiController(IMapper mapper, ITaskRecordSeriesService taskRecordSeriesService)
    {
      _mapper = mapper;
      _taskRecordSeriesService = taskRecordSeriesService;
    }

    [ProducesResponseType(typeof(List<TaskRecordSeriesViewModel>), StatusCodes.Status200OK)]
    [HttpGet]
    [ActionName("task-record-series")]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleTaskMiningPrefixModuleActionsViewKey))]
    public async Task<ActionResult> GetTaskRecordSeries(CancellationToken cToken)
    {
      // UserDto is built from the request's ClaimsPrincipal, so the caller's identity goes to the
      // service. The token also goes to the service, and ASP.NET Core cancels it when the request
      // is aborted.
      var tr = await _taskRecordSeriesService.GetTaskRecordSeriesList(new UserDto(User), cToken);
      return Ok(tr);
    }

    [ProducesResponseType(typeof(int), StatusCodes.Status200OK)]
    [HttpPost]
    [ActionName("add-task-record-series")]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleTaskMiningFunctionsTaskRecordSeriesActionsCreateKey))]
    public async Task<ActionResult> CreateTaskRecord([FromQuery] System.Guid? projectId, [FromQuery] System.Guid? candidateId, [FromBody] CreateTaskRecordSeriesModel trs)
    {
      var series = _mapper.Map<TaskRecordSeries>(trs);

      var id = await _taskRecordSeriesService.AddNewTaskRecordSeries(series, projectId, candidateId);

      return Ok(id);
    }

    [ProducesResponseType(typeof(TaskRecordSeries), StatusCodes.Status200OK)]
    [HttpPut]
    [ActionName("update-task-record-series")]
    [ResourceAccess(AccessRuleResourceType.TaskRecordSeries, AccessRole.Editor)]
    public async Task<ActionResult> UpdateTaskRecord([FromBody] CreateTaskRecordSeriesModel trs)
    {
      var series = _mapper.Map<TaskRecordSeries>(trs);
      var updatedSeries = await _taskRecordSeriesService.UpdateTaskRecordSeries(series);

      return Ok(updatedSeries);
    }

    [ProducesResponseType(StatusCodes.Status200OK)]
    [HttpDelete]
    [ActionName("delete-task-record-series")]
    [ResourceAccess(AccessRuleResourceType.TaskRecordSeries, AccessRole.Editor)]
    public async Task<ActionResult> DeleteTaskRecord([ResourceId] int id)
    {
      await _taskRecordSeriesService.DeleteTaskRecordSeries(id);

      return Ok();
    }
  }
}

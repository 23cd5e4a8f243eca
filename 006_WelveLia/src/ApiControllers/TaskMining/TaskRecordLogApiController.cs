/*
 * Exposes task record logs over HTTP under api/v0/task-record: listing the logs of a record
 * series, reading one log's details, deleting a log, attaching logs to projects and downloading a
 * generated RPA script. Each action passes its bound arguments to ITaskRecordService or
 * ITaskRecorderExportService and wraps the result in a response. Only the details action reshapes
 * data, mapping the service result through Mapster. Class-level attributes require an
 * authenticated user and apply ProLicensedResource to every action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Mapster;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.ViewModels.TaskRecorder;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Models.EVVIVIOTaskRecorder;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using Swashbuckle.AspNetCore.Annotations;
using IMapper = MapsterMapper.IMapper;
using WelveLia.Infrastructure.Auth.ActionFilters;

using PermissionsList = WelveLia.Shared.Constants.AccessRulesConstants.PermissionsKeys;

namespace WelveLia.ApiControllers.TaskMining
{
  [Tags("Task Record Log API")]
  [ApiController]
  [Route("api/v0/task-record/[action]")]
  [Authorize]
  [ProLicensedResource]
  public class TaskRecordLogApiController : ControllerBase
  {
    private readonly IMapper _mapper;
    private readonly ITaskRecordService _taskRecordService;
    private readonly ITaskRecorderExportService _taskRecorderExportService;

    public TaskRecordLogApiController(IMapper mapper, ITaskRecordService taskRecordService,
      ITaskRecorderExportService taskRecorderExportService)
    {
      _mapper = mapper;
      _taskRecordService = taskRecordService;
      _taskRecorderExportService = taskRecorderExportService;
    }

    /// <summary>
    /// The [action] route token is replaced by ActionName, so this is GET
    /// api/v0/task-record/logs?recordSeriesId=…, and the service result is returned unmapped.
    /// nameof hands the permission attribute the constant's identifier as a string, not the
    /// constant's value.
    /// </summary>
    [HttpGet]
    [ActionName("logs")]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleTaskMiningPrefixModuleActionsViewKey))]
    [ProducesResponseType(typeof(IEnumerable<TaskRecordViewModel>), StatusCodes.Status200OK)]
    public async Task<ActionResult> GetTaskRecordLogs(int recordSeriesId)
    {
      var model = await _taskRecordService.GetTaskRecordLogsList(recordSeriesId);
      return Ok(model);
    }

    /// <summary>
    /// Carries BaseLicensedResource on top of the class-level ProLicensedResource and is gated by
    /// the permission named ...TaskRecordSeriesActionsCreateKey. The id is read from the query
    /// string.
    /// </summary>
    [HttpDelete]
    [BaseLicensedResource]
    [ActionName("log")]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleTaskMiningFunctionsTaskRecordSeriesActionsCreateKey))]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<ActionResult> DeleteTaskRecordLog(int id)
    {
      await _taskRecordService.DeleteTaskRecordLog(id);
      return Ok();
    }

    [HttpGet]
    [ActionName("log-details")]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleTaskMiningPrefixModuleActionsViewKey))]
    [ProducesResponseType(typeof(TaskRecordViewModel), StatusCodes.Status200OK)]
    public async Task<ActionResult> GetTaskRecordLogDetails(int logId)
    {
      var taskRecordLog = await _taskRecordService.GetTaskRecordLogWithDetails(logId);

      // Mapster turns the loaded log into UserTaskRecordViewModel before it is serialized.
      return Ok(_mapper.Map<UserTaskRecordViewModel>(taskRecordLog));
    }

    [HttpPost]
    [BaseLicensedResource]
    [ActionName("add-log-to-project")]
    [ResourceAccess(AccessRuleResourceType.TaskRecorderProjects, AccessRole.Editor)]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public async Task<ActionResult> AddTaskRecordLogToProject([FromQuery] int[] logId,
      [FromQuery][ResourceId] Guid[] projectId)
    {
      await _taskRecordService.AddLogToProject(logId, projectId);
      return Ok();
    }

    [HttpGet]
    [BaseLicensedResource]
    [ActionName("log-rpa-script")]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleTaskMiningPrefixModuleActionsViewKey))]
    public async Task<ActionResult> GetTaskRecordLogRpaScript([FromQuery] GenerateRpaScriptRequest scriptRequest)
    {
      // GenerateRpaScriptRequest is bound from the query string. The returned stream is served as
      // text/xml, and ASP.NET Core disposes it once the response has been written.
      var fileStream = await _taskRecorderExportService.GenerateTaskRecordRpaScript(scriptRequest);
      // The download name is FileName plus ".evvivio", e.g. "invoice" gives "invoice.evvivio"; a
      // null FileName concatenates as empty and yields ".evvivio".
      return File(fileStream, "text/xml", scriptRequest.FileName + ".evvivio");
    }
  }
}

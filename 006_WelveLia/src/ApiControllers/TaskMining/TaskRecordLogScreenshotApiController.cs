/*
 * Serves stored task-record screenshots as PNG images at api/v0/task-record/action-screenshot to
 * authenticated callers holding the module view permission name. The action reads the image bytes
 * from ITaskRecordService, sets a private one-hour cache header on the response and returns the
 * bytes unchanged.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Constants;
using Swashbuckle.AspNetCore.Annotations;
using WelveLia.Infrastructure.Auth.ActionFilters;

using PermissionsList = WelveLia.Shared.Constants.AccessRulesConstants.PermissionsKeys;

namespace WelveLia.ApiControllers.TaskMining
{
  [Tags("Task Record Log Screenshots API")]
  [ApiController]
  [Authorize]
  [Route("api/v0/task-record/[action]")]
  public class TaskRecordLogScreenshotApiController : ControllerBase
  {
    private readonly ITaskRecordService _taskRecordService;

    public TaskRecordLogScreenshotApiController(ITaskRecordService taskRecorderService)
    {
      _taskRecordService = taskRecorderService;
    }

    [HttpGet]
    [ActionName("action-screenshot")]
    [ActionAccessByPermission(nameof(PermissionsList.ModuleTaskMiningPrefixModuleActionsViewKey))]
    public async Task<FileResult> GetTaskRecordActionScreenshot(Guid screenshotId)
    {
      // The service returns a byte array, which FileContentResult writes as-is with the image/png
      // content type. The 100 argument goes to the service unchanged.
      var icon = await _taskRecordService.GetTaskRecordScreenshot(screenshotId, 100);

      // TotalSeconds is 3600, so the header reads "private,max-age=3600" and only the client's own
      // cache may keep the image for one hour.
      Response.Headers.CacheControl = $"private,max-age={TimeSpan.FromHours(1).TotalSeconds}";
      return new FileContentResult(icon, "image/png");
    }
  }
}

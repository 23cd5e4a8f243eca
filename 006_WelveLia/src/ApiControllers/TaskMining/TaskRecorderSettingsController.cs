/*
 * Returns the analytic URL stored in the task monitor settings to callers holding the analytics
 * edit permission, or an empty string when no URL is stored.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.Interfaces;
using WelveLia.Shared.Enums;

using ActionAccessPermission = WelveLia.Shared.Constants.AccessRulesConstants.PermissionsKeys;

namespace WelveLia.ApiControllers.TaskMining;

[ApiController]
[Tags("Task Recorder settings API")]
[Route("api/v0/task-recorder-settings/[action]")]
[Authorize]
[ProLicensedResource]
public class TaskRecorderSettingsController : ControllerBase
{
    private readonly ISettingsService _settingsService;

    public TaskRecorderSettingsController(ISettingsService settingsService)
    {
        _settingsService = settingsService;
    }

    [HttpGet]
    [ActionName("analytic-url")]
    [ActionAccessByPermission(nameof(ActionAccessPermission
        .ModuleTaskMiningFunctionsAnalyticsActionsEditKey))]
    public async Task<IActionResult> GetAnalyticUrl()
    {
        var settings = await _settingsService.GetTaskMonitorSettings();

        // Looks up the "AnalyticUrl" key in the settings dictionary and returns that entry's
        // Value. A missing key yields an empty string rather than an error, so callers still get
        // 200.
        var result = settings.Setting.TryGetValue("AnalyticUrl", out var analyticUrl) ? analyticUrl.Value : string.Empty;

        return Ok(result);
    }
}

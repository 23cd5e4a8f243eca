using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.ApiControllers.TaskMining;

/// <summary>
/// Provides endpoints for managing task recorder calendars API.
/// </summary>
/// <remarks>This controller is part of the web API and requires the 'Pro' licensed resource.
/// All endpoints require authentication and returns Task recorder schedules information.</remarks>
[ApiController]
[Tags("Task Recorder Calendar API")]
[BaseLicensedResource]
[Authorize]
[Route("api/v0/task-recorder-calendar")]
public class TaskRecorderCalendarApiController : ControllerBase
{
    private readonly IRecorderCalendarService _recorderCalendarService;

    /// <summary>
    /// Initializes a new instance of the TaskRecorderCalendarApiController class with the specified calendar service.
    /// </summary>
    /// <param name="recorderCalendarService">The calendar service used to manage task recording operations. Cannot be null.</param>
    public TaskRecorderCalendarApiController(IRecorderCalendarService recorderCalendarService)
    {
        _recorderCalendarService = recorderCalendarService;
    }
    
    /// <summary>
    /// Asynchronously retrieves schedules for all task recorders that match the specified filter criteria.
    /// </summary>
    /// <remarks>Requires the caller to have the task recorder view permission for the Task Mining module.
    /// The operation may be cancelled by passing a cancellation token.</remarks>
    /// <param name="filter">An optional filter for narrowing down the list of task recorders to include. If null, all task recorders are
    /// returned.</param>
    /// <param name="ct">A token to monitor for cancellation requests.</param>
    /// <returns>An <see cref="ActionResult"/> containing a list of task recorder schedules that match the filter criteria.</returns>
    [HttpGet]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
    public async Task<ActionResult> GetRecorderSchedules([FromQuery] TaskRecorderFilter filter = null, CancellationToken ct = default)
    {
        var result = await _recorderCalendarService.GetRecordersWithSchedules(filter, ct);
        return Ok(new
        {
            Data = result.Recorders,
            Total = result.Total
        });
    }

    /// <summary>
    /// Asynchronously resets the schedule for the specified task recorder to its default value.
    /// </summary>
    /// <remarks>The caller must have the appropriate permissions to reset the schedule for the specified
    /// recorder.</remarks>
    /// <param name="recorderId">The unique identifier of the recorder whose schedule will be reset.</param>
    /// <param name="ct">A token that can be used to propagate notification that the operation should be canceled.</param>
    /// <returns>An <see cref="ActionResult"/> representing the result of the operation.</returns>
    [HttpDelete("{recorderId:int}")]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsTaskRecorderActionsEditKey")]
    public async Task<ActionResult> ResetRecorderSchedule([FromRoute] int recorderId, CancellationToken ct = default)
    {
        await _recorderCalendarService.ResetRecorderSchedule(recorderId);
        return Ok();
    }

    /// <summary>
    /// Batch updates schedules for task recorders.
    /// </summary>
    /// <returns>Task representing the asynchronous operation, containing the action result</returns>
    [HttpPut]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsTaskRecorderActionsEditKey")]
    public async Task<ActionResult> BatchUpdateSchedule([FromBody] BatchUpdateScheduleDto dto, CancellationToken ct = default)
    {
        await _recorderCalendarService.BatchUpdateSchedule(dto);
        return Ok();
    }
    
        /// <summary>
    /// Exports schedules sources to an Excel file.
    /// </summary>
    /// <param name="filter">Optional filter to apply when querying recorders.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>An Excel file containing the schedules.</returns>
    [HttpGet("export")]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
    public async Task<ActionResult> ExportSchedules([FromQuery] TaskRecorderFilter filter = null, CancellationToken ct = default)
    {
        var fileBytes = await _recorderCalendarService.ExportSchedules(filter, ct);
        
        return File(
            fileBytes, 
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            $"schedules.xlsx"
        );
    }
    
    /// <summary>
    /// Download schedules template file.
    /// </summary>
    /// <returns>An Excel file containing the schedules.</returns>
    [HttpGet("template")]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
    public async Task<ActionResult> ExportSchedules(CancellationToken ct = default)
    {
        var fileBytes = await _recorderCalendarService.GetSchedulesFileTemplate(ct);
        
        return File(
            fileBytes,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            $"template.xlsx"
        );
    }
    
    /// <summary>
    /// Import schedules from an Excel file.
    /// </summary>
    /// <param name="request">Footprint containing the file to import.</param>
    /// <param name="ct">Cancellation token.</param>
    [HttpPost("import")]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsTaskRecorderActionsEditKey")]
    public async Task<ActionResult> ImportSchedules([FromBody] ImportScheduleRequest request, CancellationToken ct = default)
    {
        await _recorderCalendarService.ImportSchedules(request);
        
        return Ok();   
    }
    
    /// <summary>
    /// Update all recorders with one calendar.
    ///
    /// This operation will change all schedules
    /// </summary>
    /// <param name="request">Calendar to set to all recorders</param>
    /// <param name="ct">Cancellation token.</param>
    [HttpPost("sync")]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleTaskMiningFunctionsTaskRecorderActionsEditKey")]
    public async Task<ActionResult> SyncWithExternalCalendar([FromBody] SyncRecordersWithCalendarDto request, CancellationToken ct = default)
    {
        await _recorderCalendarService.AddExternalCalendar(request);
        
        return Ok();   
    }

    /// <summary>
    /// Retrieves the filter options for the schedule calendar.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    [HttpGet("filter-options")]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
    public async Task<ActionResult> GetScheduleFilterOptions(CancellationToken ct = default)
    {
        var result = await _recorderCalendarService.GetScheduleFilterOptions(ct);
        return Ok(result);
    }
}

/*
 * Manages recorder schedules: syncs with an external calendar, lists schedules with filters and
 * exports them, resets, batch-updates and imports schedules, and serves a template file and filter
 * options.
 */
using Hangfire;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface IRecorderCalendarService
{
    /// <summary>
    /// The Queue attribute places this Hangfire job on task-mining, the same queue name used by the
    /// process-name cleanup job.
    /// </summary>
    [Queue("task-mining")]
    Task SyncWithExternalCalendar(CancellationToken ct = default);

    Task<TaskRecorderListResult<TaskRecorderScheduleViewModel>> GetRecordersWithSchedules(
        TaskRecorderFilter filter,
        CancellationToken ct = default);

    Task<byte[]> ExportSchedules(TaskRecorderFilter filter, CancellationToken ct = default);

    /// <summary>
    /// This member and the three after it take no cancellation token.
    /// </summary>
    Task ResetRecorderSchedule(int recorderId);
    
    Task BatchUpdateSchedule(BatchUpdateScheduleDto dto);
    
    Task AddExternalCalendar(SyncRecordersWithCalendarDto dto);
    
    Task ImportSchedules(ImportScheduleRequest request);
    
    Task<byte[]> GetSchedulesFileTemplate(CancellationToken ct = default);
    
    Task<ScheduleFilterOptionsDto> GetScheduleFilterOptions(CancellationToken ct = default);
}

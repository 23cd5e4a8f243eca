/*
 * Sets or clears the external calendar link on a batch of recorders and copies it onto each
 * recorder's linked monitors, writing one audit entry per entity. The audit action and message are
 * derived from the old link before it is overwritten. All changes are saved in one
 * SaveChangesAsync call, and only then is a SyncWithExternalCalendar run enqueued, so the job
 * reads the committed links.
 */
using Hangfire;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Models.Audit;
using WelveLia.Services.TaskMining.Interfaces;
using ScheduleTypes = WelveLia.InputModels.TaskRecorder;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Services.TaskMining;

public partial class RecorderCalendarService
{
    public async Task AddExternalCalendar(ScheduleTypes.SyncRecordersWithCalendarDto dto)
    {
        // Ids that match no recorder are simply not loaded, so they cause no change and no audit
        // entry.
        var recorders = await _db.TaskRecorders
            .Include(x => x.LinkedMonitors)
            .Where(x => dto.RecorderIds.Contains(x.Id))
            .ToListAsync();

        foreach (var recorder in recorders)
        {
            // The action depends on the old and the new link. Empty to non-empty is Create and
            // non-empty to empty is Delete. Anything else, including both empty or both set, is
            // Update. It must be computed before the assignment below, which overwrites the old
            // value.
            var action = string.IsNullOrEmpty(recorder.ExternalCalendarUrl) && !string.IsNullOrEmpty(dto.ExternalCalendarUrl)
                ? LoggableAction.Create
                : !string.IsNullOrEmpty(recorder.ExternalCalendarUrl) && string.IsNullOrEmpty(dto.ExternalCalendarUrl)
                    ? LoggableAction.Delete
                    : LoggableAction.Update;
            var message = string.IsNullOrEmpty(recorder.ExternalCalendarUrl) && !string.IsNullOrEmpty(dto.ExternalCalendarUrl)
                ? "Установлена ссылка на внешний календарь"
                : !string.IsNullOrEmpty(recorder.ExternalCalendarUrl) && string.IsNullOrEmpty(dto.ExternalCalendarUrl)
                    ? "Ссылка на внешний календарь удалена"
                    : "Ссылка на внешний календарь изменена";
            
            recorder.ExternalCalendarUrl = dto.ExternalCalendarUrl;
            
            await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>()
            {
                Action = action,
                ActionResult = AuditOperationResult.Success,
                Resource = "Рабочее время монитора задач",
                ResourceId = $"{recorder.Id}",
                Message = message,
                Payload = new { RecorderName = recorder.Name }
            });
            
            // Linked monitors take the parent's link and reuse the parent's action and message,
            // whatever their own previous link was.
            foreach (var lm in recorder.LinkedMonitors)
            {
                lm.ExternalCalendarUrl = dto.ExternalCalendarUrl;
                
                await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>()
                {
                    Action = action,
                    ActionResult = AuditOperationResult.Success,
                    Resource = "Рабочее время монитора задач",
                    ResourceId = $"{lm.Id}",
                    Message = $"{message} (связанный с {recorder.Name})",
                    Payload = new { RecorderName = lm.Name }
                });
            }
        }

        await _db.SaveChangesAsync();

        // Enqueued to run at once on the task-mining queue, unlike the delayed SyncCalendar job
        // that schedule edits use.
        BackgroundJob.Enqueue<IRecorderCalendarService>(
            "task-mining",
            c => c.SyncWithExternalCalendar(CancellationToken.None));
    }
}

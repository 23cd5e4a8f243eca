/*
 * Wipes a recorder's schedule history, all its absences and its external calendar link, then does
 * the same for each linked monitor. All schedule rows are loaded, not just the open one, together
 * with every absence type, so the removal is complete. Changes are saved and the calendar sync is
 * rescheduled; the audit entries are written last, after the data is committed.
 */
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Models.Audit;
using Microsoft.EntityFrameworkCore;
using TaskRecorderEntity = WelveLia.Domain.TaskRecorder.Entities.TaskRecorder;

namespace WelveLia.Services.TaskMining;

public partial class RecorderCalendarService
{
    public async Task ResetRecorderSchedule(int recorderId)
    {
        // Throws NotFoundException when no recorder has this id.
        var recorder = await _db.TaskRecorders
            .Include(x => x.Schedules)
            .Include(x => x.Absences)
            .Include(x => x.LinkedMonitors)
                .ThenInclude(lm => lm.Schedules)
            .Include(x => x.LinkedMonitors)
                .ThenInclude(lm => lm.Absences)
            .FirstOrDefaultAsync(x => x.Id == recorderId)
            ?? throw new WelveLia.Application.Exceptions.NotFoundException("Recorder not found");

        ResetScheduleForRecorder(recorder);
        foreach (var linkedMonitor in recorder.LinkedMonitors)
        {
            ResetScheduleForRecorder(linkedMonitor);
        }

        await _db.SaveChangesAsync();

        ScheduleSyncCalendar(TimeSpan.FromMinutes(1));
        
        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>()
        {
            Action = LoggableAction.Delete,
            ActionResult = AuditOperationResult.Success,
            Resource = "Рабочее время монитора задач",
            ResourceId = $"{recorder.Id}",
            Message = "Удаление расписания и всех отсутствий монитора",
            Payload = new { RecorderName = recorder.Name }
        });
        
        foreach (var linkedMonitor in recorder.LinkedMonitors)
        {
            await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>()
            {
                Action = LoggableAction.Delete,
                ActionResult = AuditOperationResult.Success,
                Resource = "Рабочее время монитора задач",
                ResourceId = $"{linkedMonitor.Id}",
                Message = $"Удаление расписания и всех отсутствий монитора (связанный с {recorder.Name})",
                Payload = new { RecorderName = linkedMonitor.Name }
            });
        }
    }

    /// <summary>
    /// Clearing ExternalCalendarUrl keeps SyncWithExternalCalendar, which only reads recorders with
    /// a link, from recreating External absences for this recorder.
    /// </summary>
    private void ResetScheduleForRecorder(TaskRecorderEntity recorder)
    {
        recorder.ExternalCalendarUrl = null;
        _db.TaskRecorderSchedules.RemoveRange(recorder.Schedules);
        _db.TaskRecorderAbsences.RemoveRange(recorder.Absences);
    }
}

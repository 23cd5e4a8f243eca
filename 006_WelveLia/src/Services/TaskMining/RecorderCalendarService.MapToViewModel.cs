/*
 * Converts a recorder entity, with its loaded schedules, absences and linked monitors, into the
 * schedule view model. Times come from the open schedule, and absences are split by type and
 * ordered by start. Linked monitors are mapped recursively, with deleted ones left out.
 */
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Helpers;
using WelveLia.ViewModels.TaskRecorder;
using TaskRecorderEntity = WelveLia.Domain.TaskRecorder.Entities.TaskRecorder;

namespace WelveLia.Services.TaskMining;

public partial class RecorderCalendarService
{
    internal static TaskRecorderScheduleViewModel MapToViewModel(TaskRecorderEntity r)
    {
        // Takes the first open schedule, which is all the list queries load. A recorder without
        // one gets null times and empty weekends.
        var currentSchedule = r.Schedules.FirstOrDefault(s => s.ValidTo == null);

        // Vacation ends are shown one day earlier than stored, while other types keep the stored
        // end; for example, a stored End of D+5 is shown as D+4. External events are split by
        // IsRecurring, and only recurring ones carry RecurrenceRule. Monitors whose LinkedMonitors
        // navigation was not loaded get an empty list.
        return new()
        {
            Id = r.Id,
            Name = r.Name,
            Department = r.Department,
            Position = r.Position,
            RecorderTimeZone = r.RecorderTimeZone,
            WorkStart = ScheduleTimeHelper.FormatUtcTime(currentSchedule?.WorkStart),
            WorkEnd = ScheduleTimeHelper.FormatUtcTime(currentSchedule?.WorkEnd),
            BreakStart = ScheduleTimeHelper.FormatUtcTime(currentSchedule?.BreakStart),
            BreakEnd = ScheduleTimeHelper.FormatUtcTime(currentSchedule?.BreakEnd),
            WeekendDays = currentSchedule?.Weekends ?? [],
            Vacations = r.Absences
                ?.Where(a => a.AbsenceType == AbsenceType.Vacation)
                .OrderBy(a => a.Start)
                .Select(a => new AbsencePeriodDto(a.Id, a.Start, a.End.AddDays(-1), a.Name, a.IsProductive))
                .ToList() ?? new(),
            OtherAbsences = r.Absences
                ?.Where(a => a.AbsenceType == AbsenceType.Other)
                .OrderBy(a => a.Start)
                .Select(a => new AbsencePeriodDto(a.Id, a.Start, a.End, a.Name, a.IsProductive))
                .ToList() ?? new(),
            ExternalAbsences = r.Absences
                ?.Where(a => a.AbsenceType == AbsenceType.External && !a.IsRecurring)
                .OrderBy(a => a.Start)
                .Select(a => new AbsencePeriodDto(a.Id, a.Start, a.End, a.Name, a.IsProductive))
                .ToList() ?? new(),
            ExternalRecurringAbsences = r.Absences
                ?.Where(a => a.AbsenceType == AbsenceType.External && a.IsRecurring)
                .OrderBy(a => a.Start)
                .Select(a => new AbsencePeriodDto(a.Id, a.Start, a.End, a.Name, a.IsProductive, a.RecurrenceRule))
                .ToList() ?? new(),
            LinkedMonitors = r.LinkedMonitors?
                .Where(lm => !lm.IsDeleted)
                .Select(MapToViewModel)
                .ToList()
                ?? new(),
            LinkedToRecorderId = r.LinkedToMonitorId,
            ExternalCalendarUrl = r.ExternalCalendarUrl,
        };
    }
}

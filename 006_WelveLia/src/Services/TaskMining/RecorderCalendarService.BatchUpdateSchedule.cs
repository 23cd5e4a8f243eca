/*
 * Applies one batch of schedule and absence edits to several task recorders and their linked
 * monitors, then stores everything with a single SaveChangesAsync. BatchUpdateSchedule loads each
 * recorder with its open schedule (ValidTo null), its absences and its linked monitors. It builds
 * the audit text while the schedule is still unchanged, versions the schedule through
 * ApplyScheduleChanges, deletes and upserts absences, and copies the resulting absences to each
 * linked monitor with MirrorAbsences. A schedule already in effect is closed today and replaced
 * from tomorrow, while one starting tomorrow or later is edited in place; null DTO fields keep
 * current values.
 */
using WelveLia.Common;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskRecorder.Entities.Calendar;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Helpers;
using WelveLia.Models.Audit;
using Microsoft.EntityFrameworkCore;
using ScheduleTypes = WelveLia.InputModels.TaskRecorder;
using TaskRecorderEntity = WelveLia.Domain.TaskRecorder.Entities.TaskRecorder;

namespace WelveLia.Services.TaskMining;

public partial class RecorderCalendarService
{
    public async Task BatchUpdateSchedule(ScheduleTypes.BatchUpdateScheduleDto dto)
    {
        // Only open schedules (ValidTo null) are loaded, for recorders and linked monitors alike.
        // Ids in RecorderIds with no matching recorder are skipped silently, because the loop only
        // sees what this query returned.
        var recorders = await _db.TaskRecorders
            .Include(x => x.Schedules.Where(s => s.ValidTo == null))
            .Include(x => x.Absences)
            .Include(x => x.LinkedMonitors)
                .ThenInclude(lm => lm.Schedules.Where(s => s.ValidTo == null))
            .Include(x => x.LinkedMonitors)
                .ThenInclude(lm => lm.Absences)
            .Where(x => dto.RecorderIds.Contains(x.Id))
            .ToListAsync();

        // today is the close date for a replaced schedule and tomorrow the start of its successor,
        // so an edit to a schedule already in effect applies from the next UTC day.
        var today = DateOnly.FromDateTime(_dateTimeProvider.UtcNow);
        var tomorrow = today.AddDays(1);

        foreach (var recorder in recorders)
        {
            // SingleOrDefault throws if a recorder has more than one open schedule; null means the
            // recorder has no schedule yet.
            var activeSchedule = recorder.Schedules.SingleOrDefault(s => !s.ValidTo.HasValue);
            bool isCreate = activeSchedule == null;
            // The text is built before ApplyScheduleChanges so the update branch compares the DTO
            // with the old values. In the create branch BuildWorkTimeMessage never reads its
            // schedule argument, so the null passed there is not dereferenced.
            var message = isCreate
                ? $"Создание рабочего расписания для монитора {recorder.Name} {BuildWorkTimeMessage(dto, activeSchedule!, true)}"
                : $"Обновление рабочего расписания для монитора: {recorder.Name} {BuildWorkTimeMessage(dto, activeSchedule!, false)}";
            
            ApplyScheduleChanges(recorder.Id, activeSchedule, dto, today, tomorrow);

            // Удалить помеченные отсутствия
            int deletedVacationCount = dto.DeletedAbsenceIds != null
                ? dto.DeletedAbsenceIds.Count(id => recorder.Absences.Any(a => a.Id == id && a.AbsenceType == AbsenceType.Vacation))
                : 0;
            // Both counts include only ids of this recorder's absences of the given type. For
            // example, deleting one of its vacations gives deletedVacationCount 1 and
            // deletedOtherCount 0, so only vacations get mirrored on that basis.
            int deletedOtherCount = dto.DeletedAbsenceIds != null
                ? dto.DeletedAbsenceIds.Count(id => recorder.Absences.Any(a => a.Id == id && a.AbsenceType == AbsenceType.Other))
                : 0;

            // A non-null list counts as a change even when it is empty, so sending an empty
            // Vacations list still makes every linked monitor's vacations be replaced by copies of
            // this recorder's.
            bool hasVacationChanges = dto.Vacations != null || deletedVacationCount > 0;
            bool hasOtherChanges = dto.OtherAbsences != null || deletedOtherCount > 0;
            
            if (dto.DeletedAbsenceIds != null && dto.DeletedAbsenceIds.Count > 0)
            {
                // Only absences loaded for this recorder are removed; ids that belong to other
                // recorders are ignored for it.
                var toDelete = recorder.Absences
                    .Where(a => dto.DeletedAbsenceIds.Contains(a.Id))
                    .ToList();
                _db.TaskRecorderAbsences.RemoveRange(toDelete);
            }

            // Null lists are skipped inside UpsertAbsences, so an absence type is only touched
            // when the DTO carries a list for it.
            UpsertAbsences(recorder, dto.Vacations, AbsenceType.Vacation);
            UpsertAbsences(recorder, dto.OtherAbsences, AbsenceType.Other);
            
            // The audit entry is written per recorder inside the loop, before the single
            // SaveChangesAsync below.
            await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>()
            {
                Action = isCreate ? LoggableAction.Create : LoggableAction.Update,
                ActionResult = AuditOperationResult.Success,
                Resource = "Рабочее время монитора задач",
                ResourceId = $"{recorder.Id}",
                Message = message,
                Payload = new { RecorderName = recorder.Name }
            });
            
            // Each linked monitor gets the same DTO applied against its own open schedule, so a
            // monitor that already matches is left alone while one that differs gets a new
            // version.
            foreach (var lm in recorder.LinkedMonitors)
            {
                var lmActiveSchedule = lm.Schedules.SingleOrDefault(s => !s.ValidTo.HasValue);
                ApplyScheduleChanges(lm.Id, lmActiveSchedule, dto, today, tomorrow);

                // Для связанных мониторов заменяем только тот тип отсутствий,
                // который был явно передан или затронут удалениями.
                if (hasVacationChanges)
                {
                    // MirrorAbsences must run after this recorder's deletions and upserts, because
                    // it copies the recorder's pending tracked state.
                    MirrorAbsences(lm, recorder, AbsenceType.Vacation);
                }
                if (hasOtherChanges)
                {
                    MirrorAbsences(lm, recorder, AbsenceType.Other);
                }
            }
        }

        // One save covers the whole batch: every recorder and monitor change is written together.
        await _db.SaveChangesAsync();

        // ScheduleSyncCalendar is reached only after the save has completed; if SaveChangesAsync
        // throws, it is not called.
        ScheduleSyncCalendar(TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// Builds the audit text. For creation it lists the values given; for an update it lists old →
    /// new for each given field that differs, plus request-wide absence counts. Times go through
    /// ToUtcTimeOnly, the same conversion ApplyScheduleChanges uses, so comparisons are made in the
    /// stored form.
    /// </summary>
    private static string BuildWorkTimeMessage(
        ScheduleTypes.BatchUpdateScheduleDto dto,
        TaskRecorderSchedule active,
        bool isCreate)
    {
        var workStart = ScheduleTimeHelper.ToUtcTimeOnly(dto.WorkStart);
        var workEnd = ScheduleTimeHelper.ToUtcTimeOnly(dto.WorkEnd);
        var breakStart = ScheduleTimeHelper.ToUtcTimeOnly(dto.BreakStart);
        var breakEnd = ScheduleTimeHelper.ToUtcTimeOnly(dto.BreakEnd);

        if (isCreate)
        {
            var parts = new List<string>();
            if (workStart.HasValue) parts.Add($"начало {workStart:HH\\:mm}");
            if (workEnd.HasValue) parts.Add($"конец {workEnd:HH\\:mm}");
            // The break is listed only when both of its ends are given.
            if (breakStart.HasValue && breakEnd.HasValue) parts.Add($"обед {breakStart:HH\\:mm}-{breakEnd:HH\\:mm}");
            if (dto.WeekendDays?.Length > 0) parts.Add("выходные: " + FormatDaysOfWeek(dto.WeekendDays));
            return "Создано рабочее время: " + string.Join(", ", parts);
        }

        var changes = new List<string>();
        if (workStart.HasValue && active.WorkStart != workStart)
            changes.Add($"начало работы: {active.WorkStart:HH\\:mm} → {workStart:HH\\:mm}");
        if (workEnd.HasValue && active.WorkEnd != workEnd)
            changes.Add($"конец работы: {active.WorkEnd:HH\\:mm} → {workEnd:HH\\:mm}");
        if (breakStart.HasValue && active.BreakStart != breakStart)
            changes.Add($"начало обеда: {active.BreakStart:HH\\:mm} → {breakStart:HH\\:mm}");
        if (breakEnd.HasValue && active.BreakEnd != breakEnd)
            changes.Add($"конец обеда: {active.BreakEnd:HH\\:mm} → {breakEnd:HH\\:mm}");
        // Weekends compare as sets, so order and repeated days do not count, and a null stored
        // list counts as empty.
        if (dto.WeekendDays != null && !dto.WeekendDays.ToHashSet().SetEquals(active.Weekends ?? []))
            changes.Add("выходные: " + FormatDaysOfWeek(active.Weekends) + " → " + FormatDaysOfWeek(dto.WeekendDays));
        // These counts cover the whole request rather than this recorder, so every recorder's
        // message repeats them.
        if (dto.Vacations?.Count > 0)
            changes.Add($"отпуск: изменено {dto.Vacations.Count} записей");
        if (dto.OtherAbsences?.Count > 0)
            changes.Add($"прочие отсутствия: изменено {dto.OtherAbsences.Count} записей");
        if (dto.DeletedAbsenceIds?.Count > 0)
            changes.Add($"удалено отсутствий: {dto.DeletedAbsenceIds.Count}");

        return changes.Count > 0
            ? "Изменения: " + string.Join(", ", changes)
            : "Изменений не внесено";
    }

    /// <summary>
    /// Days missing from DAY_TO_RU_ABBR fall back to the enum name; a null list prints a dash.
    /// </summary>
    private static string FormatDaysOfWeek(IEnumerable<DayOfWeek>? days) =>
        days is null
            ? "—"
            : string.Join(", ",
                days.Select(d => TaskRecorderScheduleConstants.DAY_TO_RU_ABBR.TryGetValue(d, out var ru) ? ru : d.ToString()));

    /// <summary>
    /// Called with validTo = today and newValidFrom = tomorrow. Example: an open schedule started
    /// last month and the DTO sets only WorkStart. The old row gets ValidTo today, and a new open
    /// row starts tomorrow with the new WorkStart plus the old WorkEnd, breaks and weekends.
    /// </summary>
    private void ApplyScheduleChanges(
        int recorderId,
        TaskRecorderSchedule? activeSchedule,
        ScheduleTypes.BatchUpdateScheduleDto dto,
        DateOnly validTo,
        DateOnly newValidFrom)
    {
        if (activeSchedule != null && !ScheduleHasChanges(dto, activeSchedule))
        {
            // Существующее расписание не изменилось — ничего не делаем
            return;
        }

        // Нет существующего расписания и все поля расписания пусты — пропускаем
        if (activeSchedule == null && !HasAnyScheduleFields(dto))
        {
            return;
        }

        var workStart = ScheduleTimeHelper.ToUtcTimeOnly(dto.WorkStart);
        var workEnd = ScheduleTimeHelper.ToUtcTimeOnly(dto.WorkEnd);
        var breakStart = ScheduleTimeHelper.ToUtcTimeOnly(dto.BreakStart);
        var breakEnd = ScheduleTimeHelper.ToUtcTimeOnly(dto.BreakEnd);
        
        // A row starting tomorrow or later has not taken effect yet, so editing it avoids stacking
        // a second future version.
        if (activeSchedule != null && activeSchedule.ValidFrom >= newValidFrom)
        {
            // Существующая запись действует не раньше завтрашнего дня — обновляем её
            activeSchedule.WorkStart = workStart ?? activeSchedule.WorkStart;
            activeSchedule.WorkEnd = workEnd ?? activeSchedule.WorkEnd;
            activeSchedule.BreakStart = breakStart ?? activeSchedule.BreakStart;
            activeSchedule.BreakEnd = breakEnd ?? activeSchedule.BreakEnd;
            activeSchedule.Weekends = dto.WeekendDays ?? activeSchedule.Weekends;
        }
        else
        {
            // Существующая запись действует раньше или отсутствует — закрываем её и создаём новую
            if (activeSchedule != null)
            {
                activeSchedule.ValidTo = validTo;
            }

            // A recorder's first schedule starts at FirstScheduleValidFrom instead of tomorrow.
            // Fields missing from the DTO stay null, and weekends default to an empty array.
            _db.TaskRecorderSchedules.Add(new()
            {
                TaskRecorderId = recorderId,
                ValidFrom = activeSchedule == null
                    ? FirstScheduleValidFrom
                    : newValidFrom,
                ValidTo = null,
                WorkStart = workStart ?? activeSchedule?.WorkStart,
                WorkEnd = workEnd ?? activeSchedule?.WorkEnd,
                BreakStart = breakStart ?? activeSchedule?.BreakStart,
                BreakEnd = breakEnd ?? activeSchedule?.BreakEnd,
                Weekends = dto.WeekendDays ?? activeSchedule?.Weekends ?? Array.Empty<DayOfWeek>()
            });
        }
    }

    /// <summary>
    /// An empty WeekendDays array still counts as a field, so it can create a schedule with no
    /// weekends.
    /// </summary>
    private static bool HasAnyScheduleFields(ScheduleTypes.BatchUpdateScheduleDto dto)
    {
        return dto.WorkStart.HasValue || dto.WorkEnd.HasValue
            || dto.BreakStart.HasValue || dto.BreakEnd.HasValue
            || dto.WeekendDays != null;
    }

    /// <summary>
    /// Only fields present in the DTO are compared, which matches the null-means-keep rule of
    /// ApplyScheduleChanges.
    /// </summary>
    private static bool ScheduleHasChanges(ScheduleTypes.BatchUpdateScheduleDto dto, TaskRecorderSchedule activeSchedule)
    {
        var workStart = ScheduleTimeHelper.ToUtcTimeOnly(dto.WorkStart);
        var workEnd = ScheduleTimeHelper.ToUtcTimeOnly(dto.WorkEnd);
        var breakStart = ScheduleTimeHelper.ToUtcTimeOnly(dto.BreakStart);
        var breakEnd = ScheduleTimeHelper.ToUtcTimeOnly(dto.BreakEnd);
        
        if (workStart.HasValue && activeSchedule.WorkStart != workStart.Value)
        {
            return true;
        }

        if (workEnd.HasValue && activeSchedule.WorkEnd != workEnd.Value)
        {
            return true;
        }

        if (breakStart.HasValue && activeSchedule.BreakStart != breakStart.Value)
        {
            return true;
        }

        if (breakEnd.HasValue && activeSchedule.BreakEnd != breakEnd.Value)
        {
            return true;
        }

        if (dto.WeekendDays != null)
        {
            // The sorted sequence comparison ignores order but counts repeats: [Sun, Sat] equals
            // [Sat, Sun], while [Sat, Sun, Sun] does not.
            var dtoWeekendDays = dto.WeekendDays.OrderBy(w => w);
            var activeWeekendDays = activeSchedule.Weekends.OrderBy(w => w);
            if (!dtoWeekendDays.SequenceEqual(activeWeekendDays))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Replaces every absence of one type on target with copies of source's. Source absences are
    /// read from the change tracker instead of source.Absences, so rows added in this batch are
    /// included and rows marked Deleted are left out.
    /// </summary>
    private void MirrorAbsences(
        TaskRecorderEntity target,
        TaskRecorderEntity source,
        AbsenceType type)
    {
        var sourceAbsences = _db.ChangeTracker.Entries<TaskRecorderAbsence>()
            .Where(e => e.State != EntityState.Deleted && e.State != EntityState.Detached
                && e.Entity.TaskRecorderId == source.Id && e.Entity.AbsenceType == type)
            .Select(e => e.Entity)
            .ToList();

        // Only target absences loaded with the query are removed; the copies are new rows with
        // their own ids.
        var toRemove = target.Absences.Where(a => a.AbsenceType == type).ToList();
        _db.TaskRecorderAbsences.RemoveRange(toRemove);

        foreach (var absence in sourceAbsences)
        {
            _db.TaskRecorderAbsences.Add(new TaskRecorderAbsence
            {
                TaskRecorderId = target.Id,
                AbsenceType = type,
                Start = absence.Start,
                End = absence.End,
                Name = absence.Name,
                IsProductive = absence.IsProductive,
            });
        }
    }

    /// <summary>
    /// Entries with an Id update the matching absence of this recorder; an Id not found among its
    /// loaded absences is skipped without error. Entries without an Id are added. Dates pass
    /// through NormalizeAbsenceDates, together with the type, before use.
    /// </summary>
    private void UpsertAbsences(
        TaskRecorderEntity recorder,
        List<ScheduleTypes.AbsenceDto> inputs,
        AbsenceType type)
    {
        if (inputs == null) return;

        foreach (var input in inputs)
        {
            var (normalizedStart, normalizedEnd) = ScheduleTimeHelper.NormalizeAbsenceDates(input.Start, input.End, type);
            
            if (input.Id.HasValue)
            {
                // The lookup ignores AbsenceType, so an Id pointing at this recorder's absence of
                // the other type updates that row and keeps its type.
                var existing = recorder.Absences.FirstOrDefault(a => a.Id == input.Id.Value);
                if (existing != null)
                {
                    existing.Start = normalizedStart;
                    existing.End = normalizedEnd;
                    existing.Name = input.Name;
                    existing.IsProductive = input.IsProductive;
                }
            }
            else
            {
                _db.TaskRecorderAbsences.Add(new TaskRecorderAbsence
                {
                    TaskRecorderId = recorder.Id,
                    AbsenceType = type,
                    Start = normalizedStart,
                    End = normalizedEnd,
                    Name = input.Name,
                    IsProductive = input.IsProductive,
                });
            }
        }
    }
}

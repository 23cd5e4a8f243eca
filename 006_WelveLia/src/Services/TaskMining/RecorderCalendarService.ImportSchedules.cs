/*
 * Imports working schedules and vacations for task recorders from a tabular file held in a cache,
 * matching rows to recorders by name. Columns are located by exact header name; only the name
 * column is required, and a missing optional column reads as blank. Each row with any schedule
 * cell updates the schedule with the same versioning as the batch edit: in place if not yet
 * effective, otherwise closed today and reopened from tomorrow. Vacation periods are appended, all
 * changes are saved once, and calendar sync is scheduled afterwards.
 */
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskRecorder.Entities.Calendar;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Helpers;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Models.Audit;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Exceptions;

namespace WelveLia.Services.TaskMining;

public partial class RecorderCalendarService
{
    public async Task ImportSchedules(ImportScheduleRequest request)
    {
        var cachedItem = await _filesWithCacheService.GetSourceQueryData(request.CacheSourceConfigName);
        
        if (cachedItem == null)
        {
            throw new NotFoundException("Файл не найден в кэше");
        }
        
        // FindIndex returns -1 for an absent column, and GetCellValue turns -1 into null, so cells
        // of such columns behave as blank.
        const string NameCol = "recorder_name";
        int nameIdx = cachedItem.FieldData.FindIndex(f => f.ColumnName == NameCol);
        int workStartIdx = cachedItem.FieldData.FindIndex(f => f.ColumnName == "work_start");
        int workEndIdx = cachedItem.FieldData.FindIndex(f => f.ColumnName == "work_end");
        int breakStartIdx = cachedItem.FieldData.FindIndex(f => f.ColumnName == "break_start");
        int breakEndIdx = cachedItem.FieldData.FindIndex(f => f.ColumnName == "break_end");
        int weekendIdx = cachedItem.FieldData.FindIndex(f => f.ColumnName == "weekend_days");
        int vacationsIdx = cachedItem.FieldData.FindIndex(f => f.ColumnName == "vacations");

        if (nameIdx == -1)
            throw new BadHttpRequestException("Колонка 'Название монитора' обязательна");

        // Names are de-duplicated case-insensitively only for the database filter. Rows are still
        // processed one by one below, so a name repeated in several rows is applied several times.
        var recorderNames = cachedItem.QueryResult.Values
            .Select(row => row.ElementAtOrDefault(nameIdx))
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Deleted recorders are excluded, and only open schedules and vacation absences are
        // loaded.
        var recorders = await _db.TaskRecorders
            .Include(x => x.Schedules.Where(s => s.ValidTo == null))
            .Include(x => x.Absences.Where(a => a.AbsenceType == AbsenceType.Vacation))
            .Where(x => !x.IsDeleted && recorderNames.Contains(x.Name))
            .ToListAsync();
        
        // An edit to a schedule already in effect starts on the next UTC day.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var tomorrow = today.AddDays(1);

        foreach (var raw in cachedItem.QueryResult.Values)
        {
            var name = GetCellValue(raw, nameIdx);
            if (string.IsNullOrWhiteSpace(name))
                continue;
            
            // Matching is case-insensitive and takes the first recorder with that name; rows whose
            // name matches no recorder are skipped silently.
            var recorder = recorders.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
            if (recorder == null)
                continue;
            
            var activeSchedule = recorder.Schedules.SingleOrDefault(s => !s.ValidTo.HasValue);

            var workStartRaw = GetCellValue(raw, workStartIdx);
            var workEndRaw = GetCellValue(raw, workEndIdx);
            var breakStartRaw = GetCellValue(raw, breakStartIdx);
            var breakEndRaw = GetCellValue(raw, breakEndIdx);
            var weekendRaw = GetCellValue(raw, weekendIdx);
            var vacationsRaw = GetCellValue(raw, vacationsIdx);
            
            bool hasSchedule = !string.IsNullOrWhiteSpace(workStartRaw)
                || !string.IsNullOrWhiteSpace(workEndRaw)
                || !string.IsNullOrWhiteSpace(breakStartRaw)
                || !string.IsNullOrWhiteSpace(breakEndRaw)
                || !string.IsNullOrWhiteSpace(weekendRaw);
            // GetCellValue has already trimmed the cell, so a whitespace-only vacations cell
            // arrives empty and IsNullOrEmpty is enough.
            bool hasVacations = vacationsIdx >= 0 && !string.IsNullOrEmpty(vacationsRaw);
            if (!hasSchedule && !hasVacations)
                continue;
            
            if (hasSchedule)
            {
                // Tokens for which ParseDayOfWeek returns null are dropped instead of failing the
                // row.
                var weekendArr = weekendRaw != null
                    ? weekendRaw
                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(ScheduleTimeHelper.ParseDayOfWeek)
                        .Where(d => d.HasValue)
                        .Select(d => d!.Value)
                        .ToArray()
                    : null;
                
                // File times are read as local to request.UtcOffsetMinutes and shifted to UTC. A
                // blank or unparsable cell keeps the active value, or midnight for work times when
                // no schedule exists; break times fall back to null instead.
                var newWorkStart = TimeOnly.TryParse(workStartRaw, out var tmpWorkStart)
                    ? ScheduleTimeHelper.ShiftToUtc(tmpWorkStart, request.UtcOffsetMinutes)
                    : activeSchedule?.WorkStart ?? new TimeOnly();
                
                var newWorkEnd = TimeOnly.TryParse(workEndRaw, out var tmpWorkEnd)
                    ? ScheduleTimeHelper.ShiftToUtc(tmpWorkEnd, request.UtcOffsetMinutes)
                    : activeSchedule?.WorkEnd ?? new TimeOnly();

                var newBreakStart = TimeOnly.TryParse(breakStartRaw, out var tmpBreakStart)
                    ? (TimeOnly?)ScheduleTimeHelper.ShiftToUtc(tmpBreakStart, request.UtcOffsetMinutes)
                    : activeSchedule?.BreakStart;
                
                var newBreakEnd = TimeOnly.TryParse(breakEndRaw, out var tmpBreakEnd)
                    ? (TimeOnly?)ScheduleTimeHelper.ShiftToUtc(tmpBreakEnd, request.UtcOffsetMinutes)
                    : activeSchedule?.BreakEnd;

                // An empty or fully unparsable weekend cell keeps the current weekends rather than
                // clearing them.
                var newWeekends = weekendArr is { Length: > 0 }
                    ? weekendArr
                    : activeSchedule?.Weekends ?? [];

                // Nothing here compares the new values with the current ones, so a row that
                // repeats the active schedule still closes it today and opens an identical version
                // from tomorrow.
                if (activeSchedule != null && activeSchedule.ValidFrom >= tomorrow)
                {
                    activeSchedule.WorkStart = newWorkStart;
                    activeSchedule.WorkEnd = newWorkEnd;
                    activeSchedule.BreakStart = newBreakStart;
                    activeSchedule.BreakEnd = newBreakEnd;
                    activeSchedule.Weekends = newWeekends;
                }
                else
                {
                    if (activeSchedule != null)
                    {
                        activeSchedule.ValidTo = today;
                    }
                    
                    _db.TaskRecorderSchedules.Add(new TaskRecorderSchedule
                    {
                        TaskRecorderId = recorder.Id,
                        ValidFrom = activeSchedule == null
                            ? FirstScheduleValidFrom
                            : tomorrow,
                        ValidTo = null,
                        WorkStart = newWorkStart,
                        WorkEnd = newWorkEnd,
                        BreakStart = newBreakStart,
                        BreakEnd = newBreakEnd,
                        Weekends = newWeekends
                    });
                }
            }
            
            if (hasVacations)
            {
                // Each period is added as a new vacation; nothing here checks the loaded vacations
                // for overlaps or duplicates.
                foreach (var (start, end) in ScheduleTimeHelper.ParseVacationPeriods(vacationsRaw))
                {
                    _db.TaskRecorderAbsences.Add(new TaskRecorderAbsence
                    {
                        TaskRecorderId = recorder.Id,
                        AbsenceType = AbsenceType.Vacation,
                        Start = start,
                        End = end,
                        Name = "",
                        IsProductive = false
                    });
                }
            }

            // Rows that carry only vacations get no audit entry.
            if (!hasSchedule)
                continue;
            
            await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>()
            {
                Action = LoggableAction.Import,
                ActionResult = AuditOperationResult.Success,
                Resource = "Рабочее время монитора задач",
                ResourceId = $"{recorder.Id}",
                Message = $"Импорт рабочего времени",
                Payload = new { RecorderName = recorder.Name }
            });
        }

        await _db.SaveChangesAsync();

        ScheduleSyncCalendar(TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// Returns null for a missing column (-1) or a row too short to reach the index; otherwise it
    /// returns the trimmed cell.
    /// </summary>
    private static string? GetCellValue(string[] row, int idx)
    {
        if (idx < 0 || idx >= row.Length)
            return null;

        return row[idx]?.Trim();
    }
}

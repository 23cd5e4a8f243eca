/*
 * Collects the distinct values a client can offer as schedule filters: time zones of non-deleted
 * recorders, and the work and break pairs of open schedules. Pairs are formatted as "HH:mm-HH:mm",
 * the exact text that GetRecordersWithSchedules splits and parses back.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Services.TaskMining;

public partial class RecorderCalendarService
{
    public async Task<ScheduleFilterOptionsDto> GetScheduleFilterOptions(CancellationToken ct = default)
    {
        // Global query filters are bypassed here, and deletion is checked explicitly through
        // IsDeleted.
        var timeZones = await _db.TaskRecorders.IgnoreQueryFilters()
            .Where(x => !x.IsDeleted && x.RecorderTimeZone != null)
            .Select(x => x.RecorderTimeZone!)
            .Distinct()
            .OrderBy(x => x)
            .ToListAsync(ct);

        var workTimes = await _db.TaskRecorderSchedules
            .Where(s => s.ValidTo == null && s.WorkStart != null && s.WorkEnd != null)
            .Select(s => new { s.WorkStart, s.WorkEnd })
            .Distinct()
            .ToListAsync(ct);

        var breakTimes = await _db.TaskRecorderSchedules
            .Where(s => s.ValidTo == null && s.BreakStart != null && s.BreakEnd != null)
            .Select(s => new { s.BreakStart, s.BreakEnd })
            .Distinct()
            .ToListAsync(ct);

        // Sorting is done on the formatted strings; zero-padded times therefore sort
        // chronologically, e.g. "08:00-17:00" before "09:00-18:00".
        return new ScheduleFilterOptionsDto(
            timeZones,
            workTimes
                .Select(x => $"{x.WorkStart!.Value:HH:mm}-{x.WorkEnd!.Value:HH:mm}")
                .OrderBy(x => x)
                .ToList(),
            breakTimes
                .Select(x => $"{x.BreakStart!.Value:HH:mm}-{x.BreakEnd!.Value:HH:mm}")
                .OrderBy(x => x)
                .ToList());
    }
}

/*
 * Returns recorders with their current schedule and absences, narrowed by an optional filter, as
 * view models plus a count. Each filter that has a value adds a Where to the same IQueryable, so
 * filters combine with AND, while the values inside one filter match with OR. Includes are
 * attached after filtering, so only open schedules and the linked monitors' data are loaded.
 * MapToViewModel then shapes each entity.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.ViewModels.TaskRecorder;
using TaskRecorderEntity = WelveLia.Domain.TaskRecorder.Entities.TaskRecorder;

namespace WelveLia.Services.TaskMining;

public partial class RecorderCalendarService
{
    public async Task<TaskRecorderListResult<TaskRecorderScheduleViewModel>> GetRecordersWithSchedules(
        TaskRecorderFilter filter,
        CancellationToken ct = default)
    {
        IQueryable<TaskRecorderEntity> query = _db.TaskRecorders;

        if (!string.IsNullOrWhiteSpace(filter?.SearchString))
        {
            // The name must contain the trimmed search text; a null, empty or whitespace string
            // skips this filter.
            query = query.Where(r => r.Name!.Contains(filter.SearchString.Trim()));
        }

        if (filter?.Department?.Length > 0)
        {
            query = query.Where(r =>
                r.Department != null && Enumerable.Contains(filter.Department, r.Department));
        }

        if (filter?.Position?.Length > 0)
        {
            query = query.Where(r =>
                r.Position != null && Enumerable.Contains(filter.Position, r.Position));
        }

        if (filter?.AbsenceFrom.HasValue == true)
        {
            // Matches a vacation that overlaps the seven days from AbsenceFrom through AbsenceFrom
            // plus six. Example: AbsenceFrom on day D matches a vacation from D−3 to D+1, or one
            // from D+6 to D+10.
            query = query.Where(r =>
                r.Absences!.Any(a =>
                    a.AbsenceType == AbsenceType.Vacation &&
                    a.Start.Date <= filter.AbsenceFrom.Value.Date.AddDays(6) &&
                    a.End.Date >= filter.AbsenceFrom.Value.Date));
        }

        if (filter?.AbsenceTo.HasValue == true)
        {
            // Matches only a vacation that covers the AbsenceTo date itself. With both dates set,
            // both conditions must hold, possibly through different vacations.
            query = query.Where(r =>
                r.Absences!.Any(a =>
                    a.AbsenceType == AbsenceType.Vacation &&
                    a.Start.Date <= filter.AbsenceTo.Value.Date &&
                    a.End.Date >= filter.AbsenceTo.Value.Date));
        }

        if (filter?.TimeZones?.Length > 0)
        {
            query = query.Where(x => filter.TimeZones.Contains(x.RecorderTimeZone!));
        }
        
        if (filter?.WorkTimes?.Length > 0)
        {
            // Each entry is expected as "HH:mm-HH:mm", the format GetScheduleFilterOptions
            // produces. It is split on "-" and read with TimeOnly.Parse, which throws on a
            // malformed value. One query per pair is built from the already filtered query, and
            // the results are unioned, so pairs combine with OR. Example: ["09:00-18:00",
            // "10:00-19:00"] keeps recorders whose open schedule has exactly either pair.
            query = filter.WorkTimes
                .Select(times => (TimeOnly.Parse(times.Split("-")[0]), TimeOnly.Parse(times.Split("-")[1])))
                .Select(t =>
                {
                    var (start, end) = t;

                    return query.Where(x =>
                        x.Schedules.Any(sch => sch.ValidTo == null &&
                                               sch.WorkStart == start &&
                                               sch.WorkEnd == end));
                })
                .Aggregate((a,b) => a.Union(b));
        }
        
        if (filter?.BreakTimes?.Length > 0)
        {
            // Uses the same parse-and-union scheme as WorkTimes, applied to break start and end.
            query = filter.BreakTimes
                .Select(times => (TimeOnly.Parse(times.Split("-")[0]), TimeOnly.Parse(times.Split("-")[1])))
                .Select(t =>
                {
                    var (start, end) = t;

                    return query.Where(x =>
                        x.Schedules.Any(sch => sch.ValidTo == null &&
                                               sch.BreakStart == start &&
                                               sch.BreakEnd == end));
                })
                .Aggregate((a,b) => a.Union(b));
        }

        if (filter?.WeekendDays?.Any() == true)
        {
            // Names that Enum.TryParse can't read are dropped. A recorder matches when its open
            // schedule contains every requested day, so extra weekend days are allowed. If no name
            // parses, the array is empty and any recorder with an open schedule matches.
            var weekendDays = filter.WeekendDays
                .Select(d => Enum.TryParse<DayOfWeek>(d, out var day) ? day : (DayOfWeek?)null)
                .Where(d => d.HasValue)
                .Select(d => d!.Value)
                .ToArray();

            query = query.Where(x =>
                x.Schedules.Any(sch => sch.ValidTo == null &&
                                       weekendDays.All(d => sch.Weekends.Contains(d))));
        }

        // Includes come after all filters and unions. The schedule include is limited to open
        // rows, so MapToViewModel sees only the current schedule.
        query = query
            .Include(x => x.Schedules.Where(s => s.ValidTo == null))
            .Include(x => x.Absences)
            .Include(x => x.LinkedMonitors)
                .ThenInclude(lm => lm.Schedules.Where(s => s.ValidTo == null))
            .Include(x => x.LinkedMonitors)
                .ThenInclude(lm => lm.Absences);

        // Count and list run on the same query without paging, so totalCount equals the number of
        // returned items.
        int totalCount = await query.CountAsync(ct);
        var recorders = await query.ToListAsync(ct);

        return new TaskRecorderListResult<TaskRecorderScheduleViewModel>(
            recorders.Select(MapToViewModel).ToList(),
            totalCount);
    }
}

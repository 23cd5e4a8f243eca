/*
 * Turns lists of per-day workday records into report figures: average KPIs, 24-hour histograms of
 * start and end times, a six-bin histogram of day length, averages by day of month, per-date
 * totals across employees and a ranked per-employee list. Every method is static and reads only
 * its arguments and the constant tables, so the methods can be called in any order. The start and
 * end histograms share BuildHourBuckets, which shifts each timestamp by the caller's UTC offset
 * before bucketing. The duration histogram pairs DurationBinBounds with BinIndexOf by index.
 */
using WelveLia.Application.DTOs.TaskMining;

namespace WelveLia.Services.TaskMining;

/// <summary>Pure aggregations over already-loaded workday days.</summary>
public static class WorkdayMetricsCalculator
{
    /// <summary>
    /// Each bin's bounds are reported with it, and null marks an open end. Entry order must match
    /// the indexes BinIndexOf returns, because counts are paired with bounds by position.
    /// </summary>
    private static readonly (double? Lower, double? Upper)[] DurationBinBounds =
    {
        (null, 1), (1, 2), (2, 4), (4, 6), (6, 8), (8, null),
    };

    private const int HoursInDay = 24;
    private const int TopEmployeesLimit = 50;

    /// <summary>
    /// Lower bounds are inclusive and upper bounds exclusive, except bin 4, which also takes
    /// exactly 8 hours. For example, 0.5 gives 0, 2.0 gives 2, 8.0 gives 4 and 8.01 gives 5.
    /// Negative values land in bin 0.
    /// </summary>
    private static int BinIndexOf(double dayHours) =>
        dayHours < 1 ? 0 : (dayHours < 2 ? 1 : (dayHours < 4 ? 2 : (dayHours < 6 ? 3 : (dayHours <= 8 ? 4 : 5))));

    public static WorkdayKpiDto BuildKpi(IReadOnlyList<WorkdayDayDto> days)
    {
        // An empty list returns zero averages and a zero count instead of averaging nothing.
        if (days.Count == 0) return new WorkdayKpiDto(0, 0, 0, 0);
        return new WorkdayKpiDto(
            days.Average(day => day.ProductiveHours),
            days.Average(day => day.UnproductiveHours),
            days.Average(day => day.IdleHours),
            days.Count);
    }

    public static IReadOnlyList<WorkdayHourBucketDto> BuildStartHours(IReadOnlyList<WorkdayDayDto> days, int utcOffsetMinutes) =>
        BuildHourBuckets(days.Select(day => day.StartTime), utcOffsetMinutes);

    public static IReadOnlyList<WorkdayHourBucketDto> BuildEndHours(IReadOnlyList<WorkdayDayDto> days, int utcOffsetMinutes) =>
        BuildHourBuckets(days.Select(day => day.EndTime), utcOffsetMinutes);

    public static IReadOnlyList<WorkdayDurationBinDto> BuildDurationBins(IReadOnlyList<WorkdayDayDto> days)
    {
        var counts = new int[DurationBinBounds.Length];
        foreach (var day in days) counts[BinIndexOf(day.DayHours)]++;
        return DurationBinBounds.Select((bounds, index) => new WorkdayDurationBinDto(bounds.Lower, bounds.Upper, counts[index])).ToList();
    }

    /// <summary>
    /// Groups by day of month only, so 5 March and 5 April share bucket 5. Days of the month with
    /// no records produce no entry.
    /// </summary>
    public static IReadOnlyList<WorkdayMonthDayDto> BuildByMonthDay(IReadOnlyList<WorkdayDayDto> days) =>
        days.GroupBy(day => day.Date.Day)
            .OrderBy(group => group.Key)
            .Select(group => new WorkdayMonthDayDto(group.Key, group.Average(day => day.DayHours)))
            .ToList();

    /// <summary>
    /// Hours are summed across all employees recorded on a date, not averaged. The last field
    /// counts distinct recorders, so two rows from one recorder on the same date count once.
    /// </summary>
    public static IReadOnlyList<WorkdaySummaryDateDto> BuildByDate(IReadOnlyList<WorkdayEmployeeDayDto> employeeDays) =>
        employeeDays.GroupBy(employeeDay => employeeDay.Day.Date)
            .OrderBy(group => group.Key)
            .Select(group => new WorkdaySummaryDateDto(
                group.Key,
                group.Sum(employeeDay => employeeDay.Day.ProductiveHours),
                group.Sum(employeeDay => employeeDay.Day.UnproductiveHours),
                group.Sum(employeeDay => employeeDay.Day.IdleHours),
                group.Select(employeeDay => employeeDay.RecorderId).Distinct().Count()))
            .ToList();

    /// <summary>
    /// Employees with no entry in names are labelled with their id as text. The list is sorted by
    /// average day length, highest first, and cut to the top 50.
    /// </summary>
    public static IReadOnlyList<WorkdayEmployeeSummaryDto> BuildByEmployee(
        IReadOnlyList<WorkdayEmployeeDayDto> employeeDays,
        IReadOnlyDictionary<int, string> names) =>
        employeeDays.GroupBy(employeeDay => employeeDay.RecorderId)
            .Select(group => new WorkdayEmployeeSummaryDto(
                group.Key,
                names.TryGetValue(group.Key, out var name) ? name : group.Key.ToString(),
                group.Average(employeeDay => employeeDay.Day.DayHours),
                group.Count()))
            .OrderByDescending(employee => employee.AvgDayHours)
            .Take(TopEmployeesLimit)
            .ToList();

    private static IReadOnlyList<WorkdayHourBucketDto> BuildHourBuckets(IEnumerable<DateTime?> moments, int utcOffsetMinutes)
    {
        var counts = new int[HoursInDay];
        foreach (var moment in moments)
        {
            // Missing times are skipped, so the bucket totals can be smaller than the number of
            // days.
            if (moment is null) continue;
            // Adding the offset can cross midnight: 23:30 with an offset of 120 becomes 01:30 and
            // counts in hour 1.
            var wallClock = moment.Value.AddMinutes(utcOffsetMinutes);
            counts[wallClock.Hour]++;
        }
        // Always returns all 24 hours, including hours with a zero count.
        return Enumerable.Range(0, HoursInDay).Select(hour => new WorkdayHourBucketDto(hour, counts[hour])).ToList();
    }
}

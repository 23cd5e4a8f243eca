/*
 * Computes per-status, per-calendar-day duration statistics and keeps the busier days. Each
 * status's events are sorted by start and split into days. A day's count, average and median come
 * from every row overlapping that day. Days whose median is below the median of that status's
 * daily medians are dropped, and all remaining days are then sorted by average, highest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelveLia.Mining.Models.BiExports;

namespace WelveLia.Mining.Algorithms.BiExports;

internal static class BiExportThroughputCalculator
{
    public static IReadOnlyList<BiExportThroughput> Calculate(IReadOnlyList<BiExportEventRow> events)
    {
        var result = new List<BiExportThroughput>();
        foreach (var group in events.GroupBy(row => row.StatusName, StringComparer.Ordinal))
        {
            var periods = BuildDailyPeriods(group.Key, group.OrderBy(row => row.DateFrom).ToList());
            // Example: daily medians 2, 4 and 6 give a cut-off of 4, so the days with 4 and 6
            // stay; a day equal to the cut-off is kept.
            var medianOfDays = Median(periods.Select(period => period.Median).ToList());
            result.AddRange(periods.Where(period => medianOfDays <= period.Median));
        }

        return result
            .OrderByDescending(period => period.Average)
            .ToList();
    }

    private static List<BiExportThroughput> BuildDailyPeriods(string statusName, IReadOnlyList<BiExportEventRow> statusEvents)
    {
        var result = new List<BiExportThroughput>();
        var firstDay = statusEvents[0].DateFrom.Date;
        var lastDay = statusEvents[^1].DateFrom.Date;
        for (var dayStart = firstDay; dayStart < lastDay.AddDays(1); dayStart = dayStart.AddDays(1))
        {
            var dayEnd = dayStart.AddDays(1);
            // A row counts for every day it overlaps (it starts in the day, ends in it, spans it
            // or fits inside it), and it adds its full Duration, not only the part inside that
            // day.
            var durations = statusEvents
                .Where(row => (row.DateFrom >= dayStart && row.DateFrom < dayEnd && row.DateTo >= dayEnd)
                    || (row.DateTo > dayStart && row.DateTo < dayEnd && row.DateFrom < dayStart)
                    || (row.DateFrom < dayStart && row.DateTo >= dayEnd)
                    || (row.DateTo >= dayStart && row.DateTo <= dayEnd && row.DateFrom >= dayStart && row.DateFrom < dayEnd))
                .Select(row => (double)row.Duration)
                .ToList();
            if (durations.Count == 0)
            {
                continue;
            }

            result.Add(new BiExportThroughput(
                    statusName,
                    DateTime.SpecifyKind(dayStart, DateTimeKind.Utc),
                    DateTime.SpecifyKind(dayEnd, DateTimeKind.Utc),
                    durations.Count,
                    durations.Average(),
                    Median(durations)));
        }

        return result;
    }

    private static double Median(IReadOnlyList<double> values)
    {
        // Empty input yields 0; an even count averages the middle two, e.g. 1, 3, 5, 7 gives 4.
        if (values.Count == 0)
        {
            return 0;
        }

        var ordered = values.Order().ToList();
        return ordered.Count % 2 == 0
            ? (ordered[ordered.Count / 2 - 1] + ordered[ordered.Count / 2]) / 2
            : ordered[ordered.Count / 2];
    }
}

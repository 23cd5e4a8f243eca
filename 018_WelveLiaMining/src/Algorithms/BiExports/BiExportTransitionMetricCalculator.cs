/*
 * Buckets event durations into fifteen time ranges, or one range when all durations are equal, and
 * flags events that fall off the traced status chain of their case. BuildRanges cuts the span
 * between the shortest and longest duration at BuildPoints' edges and assigns each event to a
 * range. It then hands the list to Optimize, which merges sparse ranges and splits large ones.
 * FindCycleIds separately collects the ids of rows outside the chain. Calculate emits one metric
 * per event per range, with the range label, its bounds in seconds and that flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelveLia.Mining.Models.BiExports;

namespace WelveLia.Mining.Algorithms.BiExports;

internal static class BiExportTransitionMetricCalculator
{
    private const int ColumnCount = 16;
    /// <summary>
    /// A range holding more than this share of all events, e.g. more than 2 of 10, keeps Optimize
    /// running.
    /// </summary>
    private const double MaxRangeShare = 0.2;
    private const int MaxOptimizationAttempts = 25;

    public static IReadOnlyList<BiExportTransitionMetric> Calculate(IReadOnlyList<BiExportEventRow> events)
    {
        if (events.Count == 0)
        {
            return [];
        }

        var ranges = BuildRanges(events);
        var cycleIds = FindCycleIds(events);

        return ranges
            .OrderBy(range => range.Min)
            .SelectMany(range => range.Pairs.Select(pair => new BiExportTransitionMetric(
                    pair.Key,
                    ShortLabel(range.Min) + " - " + ShortLabel(range.Max),
                    (int)range.Min.TotalSeconds,
                    (long)(int)range.Max.TotalSeconds,
                    cycleIds.Contains(pair.Key))))
            .ToList();
    }

    private static List<DurationRange> BuildRanges(IReadOnlyList<BiExportEventRow> events)
    {
        var durations = events
            .Select(row => new KeyValuePair<long, TimeSpan>(row.Id, row.DateTo - row.DateFrom))
            .ToList();
        var min = durations.Min(pair => pair.Value);
        var max = durations.Max(pair => pair.Value);
        if (min == max)
        {
            return
            [
                new DurationRange(min, max, durations)
            ];
        }

        var points = BuildPoints(min, max);
        var ranges = new List<DurationRange>();
        for (var index = 0; index < ColumnCount - 1; index++)
        {
            ranges.Add(new DurationRange(
                    points[index],
                    points[index + 1],
                    []));
        }

        foreach (var duration in durations)
        {
            // Ranges cover (lower, upper], so a duration equal to an inner point lands in the
            // range that ends there. Only the overall minimum is pinned to the first range's lower
            // edge.
            var minEdge = points.LastOrDefault(point => point < duration.Value);
            if (duration.Value == min)
            {
                minEdge = min;
            }

            var maxEdge = points.FirstOrDefault(point => point > minEdge);
            if (duration.Value == max)
            {
                maxEdge = max;
            }

            var range = ranges.FirstOrDefault(range => range.Min == minEdge && range.Max == maxEdge)
                ?? throw new InvalidOperationException($"No duration range {minEdge}-{maxEdge} for event log row {duration.Key}");
            range.Pairs.Add(duration);
        }

        Optimize(ranges, durations.Count);
        return ranges;
    }

    private static void Optimize(List<DurationRange> ranges, int totalCount)
    {
        var visited = new List<(TimeSpan min, TimeSpan max)>();
        // Each pass merges the smallest unvisited range into a neighbor and splits the largest
        // unvisited one at its midpoint, so the range count stays the same. It stops after 25
        // passes or once no range exceeds MaxRangeShare.
        for (var attempts = 0; ranges.Any(range => (double)range.Pairs.Count / totalCount > MaxRangeShare) && attempts < MaxOptimizationAttempts; attempts++)
        {
            var current = ranges.Where(range => !visited.Contains((range.Min, range.Max))).MinBy(range => range.Pairs.Count);
            if (current is null)
            {
                break;
            }

            visited.Add((current.Min, current.Max));
            // The right neighbor, which starts where current ends, is preferred; the left one is
            // used only when current is the last range.
            var neighbor = ranges.FirstOrDefault(range => range.Min == current.Max);
            DurationRange merged;
            if (neighbor is null)
            {
                neighbor = ranges.FirstOrDefault(range => range.Max == current.Min);
                if (neighbor is null)
                {
                    break;
                }

                // The merged range reuses the neighbor's Pairs list, which now also holds
                // current's events.
                neighbor.Pairs.AddRange(current.Pairs);
                merged = new DurationRange(neighbor.Min, current.Max, neighbor.Pairs);
            }
            else
            {
                neighbor.Pairs.AddRange(current.Pairs);
                merged = new DurationRange(current.Min, neighbor.Max, neighbor.Pairs);
            }

            ranges.Remove(current);
            ranges.Remove(neighbor);
            ranges.Add(merged);

            var largest = ranges.Where(range => !visited.Contains((range.Min, range.Max))).MaxBy(range => range.Pairs.Count)
                ?? throw new InvalidOperationException($"No range to split: {ranges.Count} ranges, {visited.Count} visited");
            // The lower half is open at middle and the upper half is closed at both ends. For
            // example, 10–30 min splits into 10–20 and 20–30, and a 20 min duration goes to the
            // upper half.
            var middle = largest.Min + (largest.Max - largest.Min) / 2;
            ranges.Add(new DurationRange(
                    largest.Min,
                    middle,
                    largest.Pairs
                        .Where(pair => pair.Value >= largest.Min && pair.Value < middle)
                        .ToList()));
            ranges.Add(new DurationRange(
                    middle,
                    largest.Max,
                    largest.Pairs
                        .Where(pair => pair.Value >= middle && pair.Value <= largest.Max)
                        .ToList()));
            ranges.Remove(largest);
        }
    }

    private static List<TimeSpan> BuildPoints(TimeSpan min, TimeSpan max)
    {
        // Each point is min + k·step rounded down to a whole minute but not below min, and the rounding does not
        // accumulate. With min 0 and max 150 min the step is 10 min, giving points 0, 10, …, 140,
        // then 150 appended as the 16th.
        var step = (max - min) / (ColumnCount - 1);
        var points = new List<TimeSpan> { min };
        var current = min;
        while (points.Count != ColumnCount - 1)
        {
            current += step;
            var rounded = new TimeSpan(current.Ticks - current.Ticks % TimeSpan.TicksPerMinute);
            points.Add(rounded < min ? min : rounded);
        }

        points.Add(max);
        return points;
    }

    private static string ShortLabel(TimeSpan time)
    {
        // Only the largest nonzero unit is shown, so 1 day 5 hours is labelled in days alone and a
        // zero span in seconds.
        if (time.Days != 0)
        {
            return $"{time.Days} дн.";
        }

        if (time.Hours != 0)
        {
            return $"{time.Hours} ч.";
        }

        if (time.Minutes != 0)
        {
            return $"{time.Minutes} мин.";
        }

        return $"{time.Seconds} сек.";
    }

    private static HashSet<long> FindCycleIds(IReadOnlyList<BiExportEventRow> events)
    {
        var result = new HashSet<long>();
        foreach (var caseEvents in events.GroupBy(row => row.CaseId, StringComparer.Ordinal))
        {
            var ordered = caseEvents.OrderBy(row => row.DateFrom).ToList();
            var visited = new HashSet<long>();
            // Walks backward from the last row's child status. Each step takes the earliest
            // unvisited row whose child status is the expected one, then expects that row's own
            // status.
            var expectedChild = ordered[^1].ChildStatusName;
            while (true)
            {
                var parent = ordered.FirstOrDefault(row => row.ChildStatusName == expectedChild && !visited.Contains(row.Id));
                if (parent is null)
                {
                    break;
                }

                visited.Add(parent.Id);
                expectedChild = parent.StatusName;
            }

            // Rows left off the chain are flagged. For A→B, B→C, C→B, B→D, the walk from D picks
            // B→D and then A→B, so B→C and C→B are flagged.
            result.UnionWith(ordered.Where(row => !visited.Contains(row.Id)).Select(row => row.Id));
        }

        return result;
    }

    /// <summary>
    /// Pairs is a mutable list that Optimize shares between merged ranges; record equality compares
    /// it by reference.
    /// </summary>
    private sealed record DurationRange(
            TimeSpan Min,
            TimeSpan Max,
            List<KeyValuePair<long, TimeSpan>> Pairs);
}

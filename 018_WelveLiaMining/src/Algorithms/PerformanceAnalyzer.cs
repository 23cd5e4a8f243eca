/*
 * Turns a list of event traces into per-activity timing averages, a case-duration distribution and
 * a count of completed cases per period. For an empty list, Analyze returns a zeroed result.
 * Otherwise it measures the span from the earliest to the latest event, picks a bucket granularity
 * from that span unless one is given, and runs three independent builders over the same traces.
 * Each builder sorts a trace's events by timestamp itself, so the input order of events does not
 * matter. The builders share no state, and ActivityAccumulator lives only inside
 * BuildActivityPerformances.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Computes throughput, waiting, sojourn, and case duration statistics from event traces.
/// </summary>
public static class PerformanceAnalyzer
{
    /// <summary>
    /// Runs the full performance analysis pipeline over the supplied traces.
    /// When <paramref name="granularity"/> is null, it is inferred from the data span.
    /// </summary>
    public static PerformanceAnalysisResult Analyze(
        IReadOnlyList<EventTrace> traces,
        PeriodGranularity? granularity = null)
    {
        // An empty input reports Day granularity and a zero count without calling PeriodHelper.
        if (traces.Count == 0)
            return new PerformanceAnalysisResult(
                Array.Empty<ActivityPerformance>(),
                new CaseDurationDistribution(
                    TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero,
                    TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, 0),
                Array.Empty<ThroughputEntry>(),
                PeriodGranularity.Day);

        TimeSpan dataSpan = PeriodHelper.ComputeDataSpan(traces);
        // Example: events spanning 20 days give Week (14 ≤ 20 < 90), 10 days give Day, and 90 days
        // or more give Month.
        PeriodGranularity resolvedGranularity = granularity ?? PeriodHelper.InferGranularity(dataSpan);

        List<ActivityPerformance> activityPerformances = BuildActivityPerformances(traces);
        CaseDurationDistribution caseDuration = BuildCaseDurationDistribution(traces);
        List<ThroughputEntry> throughput = BuildThroughputSeries(traces, resolvedGranularity);

        return new PerformanceAnalysisResult(
            activityPerformances,
            caseDuration,
            throughput,
            resolvedGranularity);
    }

    // --- Activity Performance ---

    private static List<ActivityPerformance> BuildActivityPerformances(IReadOnlyList<EventTrace> traces)
    {
        // Accumulate per-activity metrics
        var accumulators = new Dictionary<string, ActivityAccumulator>();

        foreach (EventTrace trace in traces)
        {
            // OrderBy is a stable sort, so events with equal timestamps keep their original
            // relative order and get a zero sojourn between them.
            List<ActivityEvent> orderedEvents = trace.Events
                .OrderBy(eventItem => eventItem.Timestamp)
                .ToList();

            for (int index = 0; index < orderedEvents.Count; index++)
            {
                ActivityEvent current = orderedEvents[index];

                // Accumulators are keyed by exact activity name, so occurrences from all traces
                // merge into one entry.
                if (!accumulators.TryGetValue(current.ActivityName, out ActivityAccumulator? accumulator))
                {
                    accumulator = new ActivityAccumulator();
                    accumulators[current.ActivityName] = accumulator;
                }

                accumulator.TotalOccurrences++;

                // Sojourn = time until next activity (or NULL for last)
                if (index < orderedEvents.Count - 1)
                {
                    // Example: events at 10:00 and 10:30 give the first one a 30-minute sojourn.
                    TimeSpan sojourn = orderedEvents[index + 1].Timestamp - current.Timestamp;
                    accumulator.SojournTimes.Add(sojourn);

                    // Processing and waiting times are recorded only for events that carry a
                    // Duration, while events without one contribute only a sojourn.
                    if (current.Duration.HasValue)
                    {
                        accumulator.ProcessingTimes.Add(current.Duration.Value);

                        // Waiting = sojourn − duration (floored at zero)
                        TimeSpan waiting = sojourn - current.Duration.Value;
                        // Example: a 30-minute sojourn with a 45-minute duration gives −15
                        // minutes, which becomes zero, so waiting is never negative.
                        if (waiting < TimeSpan.Zero)
                            waiting = TimeSpan.Zero;

                        accumulator.WaitingTimes.Add(waiting);
                        accumulator.EventsWithDuration++;
                    }
                }
                else if (current.Duration.HasValue)
                {
                    // Last event — no sojourn or waiting, but count as processed
                    accumulator.ProcessingTimes.Add(current.Duration.Value);
                    accumulator.EventsWithDuration++;
                }
            }
        }

        // Output order follows dictionary enumeration and is not sorted by activity name.
        return accumulators.Select(pair =>
        {
            (string activityName, ActivityAccumulator accumulator) = pair;

            // Averages are computed over ticks as a double and truncated by the long cast. Sojourn
            // falls back to zero while waiting and processing fall back to null, so an activity
            // that only ever appears last reports a zero sojourn.
            TimeSpan averageSojourn = accumulator.SojournTimes.Count > 0
                ? TimeSpan.FromTicks((long)accumulator.SojournTimes.Average(timeSpan => timeSpan.Ticks))
                : TimeSpan.Zero;

            TimeSpan? averageWaiting = accumulator.WaitingTimes.Count > 0
                ? TimeSpan.FromTicks((long)accumulator.WaitingTimes.Average(timeSpan => timeSpan.Ticks))
                : null;

            TimeSpan? averageProcessing = accumulator.ProcessingTimes.Count > 0
                ? TimeSpan.FromTicks((long)accumulator.ProcessingTimes.Average(timeSpan => timeSpan.Ticks))
                : null;

            return new ActivityPerformance(
                activityName,
                averageSojourn,
                averageWaiting,
                averageProcessing,
                accumulator.TotalOccurrences,
                accumulator.EventsWithDuration);
        }).ToList();
    }

    // --- Case Duration Distribution ---

    private static CaseDurationDistribution BuildCaseDurationDistribution(
        IReadOnlyList<EventTrace> traces)
    {
        // Compute per-case durations (first → last event)
        var caseDurationsMs = new List<double>();

        foreach (EventTrace trace in traces)
        {
            // A trace with fewer than two events has no span and is left out of both the
            // statistics and the count.
            if (trace.Events.Count < 2)
                continue;

            List<ActivityEvent> ordered = trace.Events
                .OrderBy(eventItem => eventItem.Timestamp)
                .ToList();

            TimeSpan duration = ordered[^1].Timestamp - ordered[0].Timestamp;
            caseDurationsMs.Add(duration.TotalMilliseconds);
        }

        // When every trace was skipped, the zeroed distribution still reports the total number of
        // traces as its count.
        if (caseDurationsMs.Count == 0)
            return new CaseDurationDistribution(
                TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero,
                TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero, traces.Count);

        // Min and max read the first and last entries, which depends on this sort, and the same
        // sorted list is passed to AtPercentile.
        caseDurationsMs.Sort();

        DurationStats stats = DurationStatistics.Calculate(caseDurationsMs);

        TimeSpan min = TimeSpan.FromMilliseconds(caseDurationsMs[0]);
        TimeSpan max = TimeSpan.FromMilliseconds(caseDurationsMs[^1]);
        TimeSpan median = TimeSpan.FromMilliseconds(
            DurationStatistics.AtPercentile(caseDurationsMs, 50));
        TimeSpan average = TimeSpan.FromMilliseconds(stats.Mean);
        TimeSpan p90 = TimeSpan.FromMilliseconds(
            DurationStatistics.AtPercentile(caseDurationsMs, 90));
        TimeSpan p95 = TimeSpan.FromMilliseconds(
            DurationStatistics.AtPercentile(caseDurationsMs, 95));
        TimeSpan standardDeviation = TimeSpan.FromMilliseconds(stats.StandardDeviation);

        return new CaseDurationDistribution(
            min, max, median, average, p90, p95, standardDeviation, caseDurationsMs.Count);
    }

    // --- Throughput Series ---

    private static List<ThroughputEntry> BuildThroughputSeries(
        IReadOnlyList<EventTrace> traces,
        PeriodGranularity granularity)
    {
        // Keys are period start dates, and each non-empty case is counted exactly once, in the
        // period of its latest event.
        var buckets = new Dictionary<DateOnly, int>();

        foreach (EventTrace trace in traces)
        {
            if (trace.Events.Count == 0)
                continue;

            // Assign case based on its final event (when the case completed)
            DateTime completionTime = trace.Events
                .OrderBy(eventItem => eventItem.Timestamp)
                .Last()
                .Timestamp;

            // With Week, a case ending on a Sunday counts toward the preceding Monday. With Month,
            // it counts toward the first day of its month.
            DateOnly periodStart = PeriodHelper.GetPeriodStart(completionTime, granularity);

            buckets[periodStart] = buckets.GetValueOrDefault(periodStart) + 1;
        }

        // Only periods with at least one completion appear, and gaps between them are not filled
        // with zero entries.
        return buckets
            .OrderBy(pair => pair.Key)
            .Select(pair => new ThroughputEntry(pair.Key, pair.Value))
            .ToList();
    }

    // --- Private Types ---

    private sealed class ActivityAccumulator
    {
        /// <summary>
        /// SojournTimes gets one entry per non-final occurrence and WaitingTimes only those with a
        /// duration. ProcessingTimes gets every occurrence with a duration, final ones included, so
        /// EventsWithDuration always equals ProcessingTimes.Count.
        /// </summary>
        public int TotalOccurrences { get; set; }
        public int EventsWithDuration { get; set; }
        public List<TimeSpan> SojournTimes { get; } = [];
        public List<TimeSpan> WaitingTimes { get; } = [];
        public List<TimeSpan> ProcessingTimes { get; } = [];
    }
}

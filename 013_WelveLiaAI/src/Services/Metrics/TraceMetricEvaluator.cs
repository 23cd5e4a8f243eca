using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Metrics;

/// <summary>
/// The domain-independent, deterministic measure engine: evaluates a
/// <see cref="MetricQuerySpec"/> against any <see cref="EventTrace"/> population.
/// It is a GROUP BY over the shared trace/event model. The sojourn of an event is the
/// time in minutes until the next event of the same case; "rework" is re-execution of
/// an activity within a case. Unknown measures evaluate to zero and unknown dimensions
/// group under a null key.
/// </summary>
public static class TraceMetricEvaluator
{
    public const string EngineName = "traces";

    /// <summary>The event attribute carrying the resource.</summary>
    private const string ResourceAttributeKey = "resource";

    private sealed record EventRecord(string CaseId, string Activity, DateTime Timestamp, double? SojournMinutes, string? Resource);

    public static MetricResult Evaluate(MetricQuerySpec spec, IReadOnlyList<EventTrace> traces)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(traces);

        var records = ApplyFilters(Flatten(traces), spec.Filters);

        IEnumerable<MetricRow> rows = spec.Measure switch
        {
            ProcessMeasure.ReworkRate => EvaluateReworkRate(spec, traces, records),
            ProcessMeasure.TransitionFrequency => EvaluateTransitionFrequency(spec, traces),
            ProcessMeasure.ReworkReturnRate => EvaluateReworkReturnRate(spec, traces),
            _ => EvaluateGrouped(spec, records)
        };

        // Rows sort by value descending, with ties broken by ordinal key order, so the output
        // order is deterministic. Under the ordinal comparer a null key sorts before any string.
        var ordered = rows
            .OrderByDescending(row => row.Value)
            .ThenBy(row => row.DimensionKey, StringComparer.Ordinal)
            .ToList();

        // TopN only truncates genuine breakdowns (dimension != none); a whole-population
        // scalar returns its single row regardless of N.
        if (spec.TopN is { } topN && spec.Dimension != ProcessDimension.None)
        {
            // A TopN of zero or less leaves no rows, because Take returns nothing for those
            // counts.
            ordered = ordered.Take(topN).ToList();
        }

        // The provenance count is taken after truncation, so it matches the rows returned rather
        // than the groups found.
        return new MetricResult(ordered, new MetricProvenance(spec, EngineName, DateTime.UtcNow, ordered.Count));
    }

    private static List<EventRecord> Flatten(IReadOnlyList<EventTrace> traces)
    {
        var records = new List<EventRecord>();
        foreach (var trace in traces)
        {
            // OrderBy is stable, so events with equal timestamps keep their recorded order.
            // Sojourn and transition adjacency both depend on this.
            var events = trace.Events.OrderBy(eventItem => eventItem.Timestamp).ToList();
            for (var index = 0; index < events.Count; index++)
            {
                // The last event of a case has no sojourn and is left out of every sojourn
                // statistic. For events at 10:00, 10:30 and 11:15, the sojourns are 30, 45 and
                // null.
                double? sojourn = index + 1 < events.Count
                    ? (events[index + 1].Timestamp - events[index].Timestamp).TotalMinutes
                    : null;
                var attributes = events[index].Attributes;
                // An empty resource string counts as absent, the same as a missing key.
                var resource = attributes is not null
                               && attributes.TryGetValue(ResourceAttributeKey, out var value)
                               && !string.IsNullOrEmpty(value)
                    ? value
                    : null;
                records.Add(new EventRecord(trace.CaseId, events[index].ActivityName, events[index].Timestamp, sojourn, resource));
            }
        }

        return records;
    }

    private static List<EventRecord> ApplyFilters(List<EventRecord> records, IReadOnlyList<MetricFilter> filters)
    {
        IEnumerable<EventRecord> filtered = records;
        foreach (var filter in filters)
        {
            // Values within one filter are OR'ed, while separate filters narrow the result one
            // after another (AND). Fields not listed here, such as FromActivity and ToActivity,
            // pass every record.
            var values = filter.Values.ToHashSet(StringComparer.Ordinal);
            filtered = filter.Field switch
            {
                MetricFilterField.Activity => filtered.Where(record => values.Contains(record.Activity)),
                MetricFilterField.CaseId => filtered.Where(record => values.Contains(record.CaseId)),
                MetricFilterField.Resource => filtered.Where(record => record.Resource is not null && values.Contains(record.Resource)),
                _ => filtered
            };
        }

        // Sojourns were computed before filtering, so a kept event still measures up to the next
        // event of its case even when that event was filtered out.
        return filtered.ToList();
    }

    private static IEnumerable<MetricRow> EvaluateGrouped(MetricQuerySpec spec, List<EventRecord> records)
    {
        // Records without a resource attribute are dropped rather than
        // bucketed under a fabricated "missing" pool.
        var source = spec.Dimension == ProcessDimension.Resource
            ? records.Where(record => record.Resource is not null).ToList()
            : records;
        // GroupBy accepts a null key, so dimension None yields one group. If no records are left,
        // there are no groups and the scalar returns no row.
        var groups = source.GroupBy(record => DimensionKey(spec.Dimension, record));

        foreach (var group in groups)
        {
            var value = spec.Measure switch
            {
                ProcessMeasure.CaseCount => group.Select(record => record.CaseId).Distinct().Count(),
                ProcessMeasure.EventCount => group.Count(),
                ProcessMeasure.Frequency => group.Count(),
                ProcessMeasure.SojournMedianMinutes => Percentile(group, 50),
                ProcessMeasure.SojournP95Minutes => Percentile(group, 95),
                ProcessMeasure.SojournAvgMinutes => SojournValues(group) is { Count: > 0 } averageValues ? averageValues.Average() : 0,
                ProcessMeasure.SojournSumMinutes => SojournValues(group).Sum(),
                _ => 0
            };

            yield return new MetricRow(group.Key, value);
        }
    }

    private static IEnumerable<MetricRow> EvaluateReworkRate(MetricQuerySpec spec, IReadOnlyList<EventTrace> traces, List<EventRecord> filteredRecords)
    {
        // This measure works from the raw traces and reads only case and activity filters.
        // Resource filters have no effect here.
        var caseFilter = spec.Filters.Where(filter => filter.Field == MetricFilterField.CaseId).SelectMany(filter => filter.Values).ToHashSet(StringComparer.Ordinal);
        var activityFilter = spec.Filters.Where(filter => filter.Field == MetricFilterField.Activity).SelectMany(filter => filter.Values).ToHashSet(StringComparer.Ordinal);

        var selectedTraces = caseFilter.Count > 0
            ? traces.Where(trace => caseFilter.Contains(trace.CaseId)).ToList()
            : traces;
        if (selectedTraces.Count == 0)
        {
            yield break;
        }

        if (spec.Dimension == ProcessDimension.None)
        {
            // A case counts as reworked if any allowed activity occurs at least twice. Every
            // selected case stays in the denominator, even cases without an allowed activity. With
            // 4 cases and one repeating a step, the rate is 0.25.
            var reworked = selectedTraces.Count(trace => trace.Events
                .Where(eventItem => activityFilter.Count == 0 || activityFilter.Contains(eventItem.ActivityName))
                .GroupBy(eventItem => eventItem.ActivityName)
                .Any(group => group.Count() >= 2));
            yield return new MetricRow(null, (double)reworked / selectedTraces.Count, SampleSize: selectedTraces.Count);
            yield break;
        }

        // Any non-None dimension breaks down by activity. Total counts each case once per activity
        // it performs, and Reworked counts cases with at least 2 occurrences. If A appears in 3
        // cases and repeats in one, A's rate is 1/3.
        var byActivity = new Dictionary<string, (int Total, int Reworked)>();
        foreach (var trace in selectedTraces)
        {
            foreach (var group in trace.Events.GroupBy(eventItem => eventItem.ActivityName))
            {
                if (activityFilter.Count > 0 && !activityFilter.Contains(group.Key))
                {
                    continue;
                }

                var prior = byActivity.GetValueOrDefault(group.Key);
                byActivity[group.Key] = (prior.Total + 1, prior.Reworked + (group.Count() >= 2 ? 1 : 0));
            }
        }

        foreach (var (activity, stats) in byActivity)
        {
            yield return new MetricRow(activity, stats.Total > 0 ? (double)stats.Reworked / stats.Total : 0, SampleSize: stats.Total);
        }

        // filteredRecords is unused here except to keep the signature parallel to EvaluateGrouped.
        _ = filteredRecords;
    }

    private static IEnumerable<MetricRow> EvaluateTransitionFrequency(MetricQuerySpec spec, IReadOnlyList<EventTrace> traces)
    {
        // Both endpoint sets must be non-empty, or nothing matches. An empty match gives no row,
        // not a zero row.
        var from = FilterValueSet(spec, MetricFilterField.FromActivity);
        var to = FilterValueSet(spec, MetricFilterField.ToActivity);
        var caseFilter = FilterValueSet(spec, MetricFilterField.CaseId);
        var scoped = caseFilter.Count > 0
            ? traces.Where(trace => caseFilter.Contains(trace.CaseId))
            : (IEnumerable<EventTrace>)traces;

        if (spec.Dimension == ProcessDimension.None)
        {
            // A scalar count must equal the sum of its breakdown over any complete
            // calendar partition, so every matching transition is counted, not every case.
            var total = 0;
            foreach (var trace in scoped)
            {
                ForEachTransition(trace, from, to, _ => total++);
            }

            return total > 0 ? [new MetricRow(null, total)] : [];
        }

        // A transition is located at the timestamp of its TARGET event, so a pair
        // spread over two days counts on each of its two days.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var trace in scoped)
        {
            ForEachTransition(
                trace,
                from,
                to,
                targetTimestamp =>
                {
                    var key = spec.Dimension == ProcessDimension.CaseId
                        ? trace.CaseId
                        : TemporalKey(spec.Dimension, targetTimestamp);
                    counts[key] = counts.GetValueOrDefault(key) + 1;
                });
        }

        return counts.Select(pair => new MetricRow(pair.Key, pair.Value));
    }

    private static IEnumerable<MetricRow> EvaluateReworkReturnRate(MetricQuerySpec spec, IReadOnlyList<EventTrace> traces)
    {
        // Milestones come from the Activity filter. Without one, no case is eligible and the
        // result is empty.
        var milestones = FilterValueSet(spec, MetricFilterField.Activity);
        var caseFilter = FilterValueSet(spec, MetricFilterField.CaseId);
        var selected = caseFilter.Count > 0
            ? traces.Where(trace => caseFilter.Contains(trace.CaseId))
            : (IEnumerable<EventTrace>)traces;

        var eligible = 0;       // cases that contain a milestone
        var returnedCases = 0;  // …of those, cases where a milestone was followed by revisiting earlier work

        foreach (var trace in selected)
        {
            var ordered = trace.Events.OrderBy(eventItem => eventItem.Timestamp).ToList();
            // Only the first milestone occurrence splits the case.
            var milestoneIndex = ordered.FindIndex(eventItem => milestones.Contains(eventItem.ActivityName));
            if (milestoneIndex < 0)
            {
                continue; // the case never reached the milestone — excluded from the denominator
            }

            eligible++;

            var seenUpToMilestone = ordered.Take(milestoneIndex + 1).Select(eventItem => eventItem.ActivityName).ToHashSet(StringComparer.Ordinal);

            // Rework is returning to a step this case already performed up to the milestone;
            // reaching a step the case has never performed before is progression, not rework.
            var returned = ordered.Skip(milestoneIndex + 1).Any(eventItem => seenUpToMilestone.Contains(eventItem.ActivityName));

            if (returned)
            {
                returnedCases++;
            }
        }

        if (eligible == 0)
        {
            return [];
        }

        // The eligible population is emitted as the denominator so the rate is checkable
        // from this one row.
        return [new MetricRow(null, (double)returnedCases / eligible, SampleSize: eligible)];
    }

    /// <summary>
    /// Adjacent-pair walk over the time-ordered events of a case: for each event in
    /// <paramref name="from"/> directly followed by an event in <paramref name="to"/>,
    /// <paramref name="onMatch"/> receives the timestamp of the TARGET event.
    /// </summary>
    private static void ForEachTransition(EventTrace trace, IReadOnlySet<string> from, IReadOnlySet<string> to, Action<DateTime> onMatch)
    {
        var ordered = trace.Events.OrderBy(eventItem => eventItem.Timestamp).ToList();
        for (var index = 0; index + 1 < ordered.Count; index++)
        {
            if (from.Contains(ordered[index].ActivityName) && to.Contains(ordered[index + 1].ActivityName))
            {
                onMatch(ordered[index + 1].Timestamp);
            }
        }
    }

    private static IReadOnlySet<string> FilterValueSet(MetricQuerySpec spec, MetricFilterField field)
        => spec.Filters.Where(filter => filter.Field == field).SelectMany(filter => filter.Values).ToHashSet(StringComparer.Ordinal);

    private static string TemporalKey(ProcessDimension dimension, DateTime timestamp)
        => dimension switch
        {
            ProcessDimension.Week => $"{System.Globalization.ISOWeek.GetYear(timestamp)}-W{System.Globalization.ISOWeek.GetWeekOfYear(timestamp):00}",
            ProcessDimension.Month => timestamp.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture),
            _ => timestamp.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
        };

    private static List<double> SojournValues(IEnumerable<EventRecord> records)
        => records.Where(record => record.SojournMinutes is not null).Select(record => record.SojournMinutes!.Value).ToList();

    private static double Percentile(IEnumerable<EventRecord> records, double percentile)
    {
        var values = SojournValues(records);
        if (values.Count == 0)
        {
            return 0;
        }

        // The list is a fresh copy from SojournValues, so sorting it in place leaves the records
        // untouched.
        values.Sort();
        return DurationStatistics.AtPercentile(values, percentile);
    }

    private static string? DimensionKey(ProcessDimension dimension, EventRecord record) => dimension switch
    {
        ProcessDimension.None => null,
        ProcessDimension.Activity => record.Activity,
        ProcessDimension.CaseId => record.CaseId,
        ProcessDimension.Day => record.Timestamp.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        ProcessDimension.Week => $"{System.Globalization.ISOWeek.GetYear(record.Timestamp)}-W{System.Globalization.ISOWeek.GetWeekOfYear(record.Timestamp):00}",
        ProcessDimension.Month => record.Timestamp.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture),
        ProcessDimension.Resource => record.Resource,
        _ => null
    };
}

/*
 * Builds a directly-follows graph from event traces. Each trace is sorted by timestamp, and each
 * pair of consecutive events adds an edge count and a gap sample. A synthetic start and end
 * activity frame every non-empty trace. Counts and duration samples collect in four dictionaries
 * keyed by activity or by (source, target). These are then turned into nodes and edges carrying
 * mean, median and 95th-percentile durations. Optional settings give a frequency threshold that
 * prunes only interior edges.
 */
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

public sealed class DfgBuilder
{
    /// <summary>
    /// Names of the synthetic frame nodes. They appear in every graph built from a non-empty trace
    /// list and are exempt from edge pruning.
    /// </summary>
    internal const string StartActivity = "▶ START";
    internal const string EndActivity = "■ END";

    /// <summary>
    /// An empty trace list yields an empty graph. Traces with no events are skipped one by one, but
    /// they still count toward the trace total used for MinEdgePercent.
    /// </summary>
    public DirectlyFollowsGraph Build(
        IReadOnlyList<EventTrace> traces,
        DfgOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(traces);

        if (traces.Count == 0)
        {
            return new DirectlyFollowsGraph([], []);
        }

        var edgeCounters = new Dictionary<(string Source, string Target), int>();
        var edgeDurations = new Dictionary<(string Source, string Target), List<TimeSpan>>();
        var nodeCounters = new Dictionary<string, int>();
        var nodeDurations = new Dictionary<string, List<TimeSpan>>();

        foreach (var trace in traces)
        {
            if (trace.Events.Count == 0)
            {
                continue;
            }

            // OrderBy is a stable sort, so events with equal timestamps keep their input order.
            var ordered = trace.Events.OrderBy(eventItem => eventItem.Timestamp).ToList();
            // Frame edges carry only zero duration samples, so their duration stats are always
            // zero.
            IncrementEdge(edgeCounters, edgeDurations, StartActivity, ordered[0].ActivityName, TimeSpan.Zero);

            for (var index = 0; index < ordered.Count; index++)
            {
                var current = ordered[index];
                // Every occurrence is counted, but only an event with a successor gets a duration
                // sample. An activity's duration is the gap to the next event, so the last event
                // of a trace adds none.
                CountActivity(nodeCounters, current.ActivityName);

                if (index < ordered.Count - 1)
                {
                    var next = ordered[index + 1];
                    var duration = next.Timestamp - current.Timestamp;
                    AddActivityDuration(nodeDurations, current.ActivityName, duration);
                    IncrementEdge(edgeCounters, edgeDurations, current.ActivityName, next.ActivityName, duration);
                }
            }

            IncrementEdge(
                edgeCounters,
                edgeDurations,
                ordered[^1].ActivityName,
                EndActivity,
                TimeSpan.Zero);
        }

        var minFrequency = CalculateMinFrequency(options, traces.Count);
        var nodes = BuildNodes(nodeCounters, nodeDurations);
        var edges = BuildEdges(edgeCounters, edgeDurations, minFrequency);

        return new DirectlyFollowsGraph(nodes, edges);
    }

    /// <summary>
    /// MinEdgeFrequency takes precedence over MinEdgePercent. The percent path multiplies by the
    /// trace count and truncates, e.g. 200 traces with 0.05 give 10. Without settings the threshold
    /// is 0, which keeps every edge.
    /// </summary>
    private static int CalculateMinFrequency(DfgOptions? options, int totalTraces)
    {
        if (options?.MinEdgeFrequency is { } minFrequency)
        {
            return minFrequency;
        }
        if (options?.MinEdgePercent is { } minPercent)
        {
            return (int)(totalTraces * minPercent);
        }

        return 0;
    }

    private static List<DfgNode> BuildNodes(
        Dictionary<string, int> counters,
        Dictionary<string, List<TimeSpan>> durations)
    {
        // Frame nodes come first with frequency 0, since no event is ever counted toward them.
        var nodes = new List<DfgNode>
        {
            new DfgNode(StartActivity, 0, TimeSpan.Zero, IsStart: true, IsEnd: false),
            new DfgNode(EndActivity, 0, TimeSpan.Zero, IsStart: false, IsEnd: true),
        };

        foreach (var (activity, frequency) in counters)
        {
            // An activity seen only as the last event of its traces has no samples, so all its
            // stats are zero.
            durations.TryGetValue(activity, out var samples);
            var stats = ComputeDurationStats(samples);
            nodes.Add(new DfgNode(
                ActivityName: activity,
                Frequency: frequency,
                AvgDuration: stats.Mean,
                IsStart: false,
                IsEnd: false)
            {
                MedianDuration = stats.P50,
                P95Duration = stats.P95,
            });
        }

        return nodes;
    }

    private static List<DfgEdge> BuildEdges(
        Dictionary<(string Source, string Target), int> counters,
        Dictionary<(string Source, string Target), List<TimeSpan>> durations,
        int minFrequency)
    {
        var edges = new List<DfgEdge>();
        foreach (var ((source, target), frequency) in counters)
        {
            // Edges leaving the start node or entering the end node are kept whatever their
            // frequency. Nodes are not filtered, so a node can remain after some of its edges are
            // dropped.
            if (source != StartActivity && target != EndActivity && frequency < minFrequency)
            {
                continue;
            }

            durations.TryGetValue((source, target), out var samples);
            var stats = ComputeDurationStats(samples);
            edges.Add(new DfgEdge(source, target, frequency, stats.Mean)
            {
                MedianDuration = stats.P50,
                P95Duration = stats.P95
            });
        }

        return edges;
    }

    private static void IncrementEdge(
        Dictionary<(string Source, string Target), int> counters,
        Dictionary<(string Source, string Target), List<TimeSpan>> durations,
        string source,
        string target,
        TimeSpan duration)
    {
        var key = (source, target);
        counters[key] = counters.GetValueOrDefault(key) + 1;

        if (!durations.TryGetValue(key, out var samples))
        {
            samples = [];
            durations[key] = samples;
        }

        samples.Add(duration);
    }

    private static void CountActivity(Dictionary<string, int> counters, string activity)
    {
        counters[activity] = counters.GetValueOrDefault(activity) + 1;
    }

    private static void AddActivityDuration(
        Dictionary<string, List<TimeSpan>> durations, string activity, TimeSpan duration)
    {
        if (!durations.TryGetValue(activity, out var samples))
        {
            samples = [];
            durations[activity] = samples;
        }

        samples.Add(duration);
    }

    /// <summary>
    /// Computes the arithmetic mean plus the P50 / P95 percentiles of a duration sample.
    /// The samples are copied into a sorted tick array and the percentiles are read from it.
    /// </summary>
    private static (TimeSpan Mean, TimeSpan P50, TimeSpan P95) ComputeDurationStats(List<TimeSpan>? samples)
    {
        if (samples is null || samples.Count == 0)
        {
            return (TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero);
        }

        // The mean is computed as a double and truncated to whole ticks.
        var meanTicks = samples.Average(duration => duration.Ticks);
        var mean = TimeSpan.FromTicks((long)meanTicks);

        // Sort once; P50 / P95 are interpolated between neighbouring ranks (see Percentile).
        var sortedTicks = samples.Select(duration => duration.Ticks).OrderBy(ticks => ticks).ToArray();
        var p50 = TimeSpan.FromTicks(Percentile(sortedTicks, 0.50));
        var p95 = TimeSpan.FromTicks(Percentile(sortedTicks, 0.95));

        return (mean, p50, p95);
    }

    /// <summary>
    /// Expects an ascending, non-empty array. For ticks [10, 20, 30, 40, 50], P50 sits at position
    /// 2 and returns 30. P95 sits at 0.95 × 4 = 3.8, giving 40 + (50 − 40) × 0.8 = 48. The
    /// interpolated part is truncated toward zero.
    /// </summary>
    private static long Percentile(long[] sortedTicks, double percentile)
    {
        if (sortedTicks.Length == 1)
        {
            return sortedTicks[0];
        }

        // Linear interpolation between the two neighbouring indices keeps the estimate continuous
        // across the rank transitions.
        var position = percentile * (sortedTicks.Length - 1);
        var lowerIndex = (int)Math.Floor(position);
        var upperIndex = (int)Math.Ceiling(position);
        if (lowerIndex == upperIndex)
        {
            return sortedTicks[lowerIndex];
        }
        var fraction = position - lowerIndex;
        return sortedTicks[lowerIndex] + (long)((sortedTicks[upperIndex] - sortedTicks[lowerIndex]) * fraction);
    }
}

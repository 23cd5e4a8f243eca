/*
 * Builds, once, a per-trace store of events sorted by event index, with epochs already converted
 * to seconds. Rows are first grouped by trace and then by event index; if an index repeats within
 * a trace, the last row wins. Each trace then becomes parallel arrays in ascending index order.
 * TraceEvents' binary-search lookups rely on that order.
 */
using WelveLia.TaskMining.Engine.Common;
using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Time;

/// <summary>
/// Every trace's events sorted by event index, with epochs reduced once instead
/// of being reparsed for every window or value calculation.
/// </summary>
public sealed class EventTimeline
{
    /// <summary>
    /// A trace that was never seen has no entry here; Of answers those with the shared Empty
    /// instance.
    /// </summary>
    private readonly Dictionary<long, TraceEvents> eventsByTrace;

    private EventTimeline(
        IReadOnlyList<long> traceIds, Dictionary<long, TraceEvents> eventsByTrace)
    {
        TraceIds = traceIds;
        this.eventsByTrace = eventsByTrace;
    }

    public IReadOnlyList<long> TraceIds { get; }

    public TraceEvents Of(long traceId)
    {
        TraceEvents? events;
        // An unknown trace id returns TraceEvents.Empty, not an exception, so callers get Count 0.
        return eventsByTrace.TryGetValue(traceId, out events) ? events : TraceEvents.Empty;
    }

    public static EventTimeline From(PreprocessedEvents events)
    {
        // Row i reads position i from each column of the preprocessed data and converts its
        // timestamp with EpochSeconds.
        return FromRows(Enumerable.Range(0, events.Count).Select(row => (
            events.TraceIds[row],
            events.EventIndexes[row],
            EpochSeconds.Of(events.Timestamps[row]),
            events.ProcessName[row],
            events.Target[row])));
    }

    public static EventTimeline FromRows(
        IEnumerable<(long TraceId, int EventIndex, double Epoch, string Application, string Target)> rows)
    {
        // This inner map is keyed by event index, so a repeated index in one trace keeps only one
        // value.
        var rowsByTrace = new Dictionary<long, Dictionary<int, (double, string, string)>>();
        foreach ((long traceId, int eventIndex, double epoch, string application, string target) in rows)
        {
            if (!rowsByTrace.TryGetValue(traceId, out Dictionary<int, (double, string, string)>? byIndex))
            {
                byIndex = [];
                rowsByTrace.Add(traceId, byIndex);
            }
            // The indexer overwrites an existing key, so the last duplicate row wins.
            byIndex[eventIndex] = (epoch, application, target);
        }

        var eventsByTrace = new Dictionary<long, TraceEvents>(rowsByTrace.Count);
        foreach ((long traceId, Dictionary<int, (double Epoch, string Application, string Target)> byIndex)
            in rowsByTrace)
        {
            // Dictionary keys are unique, so sorting gives strictly ascending indexes, which
            // Array.BinarySearch requires.
            int[] indexes = byIndex.Keys.Order().ToArray();
            double[] epochs = new double[indexes.Length];
            string[] applications = new string[indexes.Length];
            string[] targets = new string[indexes.Length];
            // The same position in every array stands for the same event, as looked up by its
            // sorted index.
            for (int position = 0; position < indexes.Length; position++)
            {
                (epochs[position], applications[position], targets[position]) =
                    byIndex[indexes[position]];
            }

            eventsByTrace.Add(traceId, new TraceEvents(indexes, epochs, applications, targets));
        }

        // TraceIds comes out in ascending order, independent of the order the rows arrived in.
        return new EventTimeline(
            eventsByTrace.Keys.Order().ToList(), eventsByTrace);
    }
}

/// <summary>Events of one trace, sorted by <c>event_index</c>.</summary>
public sealed class TraceEvents
{
    /// <summary>
    /// These are parallel arrays: position p in each one describes the same event.
    /// </summary>
    private readonly int[] eventIndexes;
    private readonly double[] epochs;
    private readonly string[] applications;
    private readonly string[] targets;

    internal TraceEvents(
        int[] eventIndexes, double[] epochs, string[] applications, string[] targets)
    {
        this.eventIndexes = eventIndexes;
        this.epochs = epochs;
        this.applications = applications;
        this.targets = targets;
    }

    public int Count => eventIndexes.Length;

    public IReadOnlyList<int> EventIndexes => eventIndexes;
    public IReadOnlyList<double> Epochs => epochs;
    public IReadOnlyList<string> Applications => applications;
    public IReadOnlyList<string> Targets => targets;

    /// <summary>
    /// Position of an event index, when that exact event is present.
    /// </summary>
    public bool TryIndexOf(int eventIndex, out int position)
    {
        // BinarySearch returns a non-negative position only on an exact match.
        position = Array.BinarySearch(eventIndexes, eventIndex);
        return position >= 0;
    }

    /// <summary>
    /// First position whose event index is not below the given one.
    /// </summary>
    internal int LowerBound(int eventIndex)
    {
        // On a miss, BinarySearch returns the complement of the insertion point: for indexes
        // [2,5,9], searching 6 gives ~2, so the result is 2. A value above all indexes gives
        // Count.
        int found = Array.BinarySearch(eventIndexes, eventIndex);
        return found >= 0 ? found : ~found;
    }

    /// <summary>
    /// A single shared empty instance with zero-length arrays.
    /// </summary>
    public static TraceEvents Empty { get; } = new([], [], [], []);
}

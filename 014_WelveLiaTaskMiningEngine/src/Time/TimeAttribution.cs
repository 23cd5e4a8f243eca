using WelveLia.TaskMining.Engine.Common;
using WelveLia.TaskMining.Engine.Operations;
using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Time;

/// <summary>Time attribution — per-operation and per-trace durations for every event window a letter set spans.</summary>
public static class TimeAttribution
{
    /// <summary>Attributes time over the FULL event timeline: one windows-by-trace series per discovered operation.</summary>
    /// <param name="timeline">The loaded event timeline.</param>
    /// <param name="operations">Discovered operations, in <c>localId</c> order.</param>
    /// <param name="idleCapSeconds">The Time-tab idle cap, in seconds.</param>
    /// <param name="cancellationToken">Cancels the attribution between per-operation passes.</param>
    /// <returns>The attribution: per-operation averages, per-trace totals, and per-trace occurrence detail.</returns>
    public static TimeAttributionResult Attribute(EventTimeline timeline, IReadOnlyList<Operation> operations, int idleCapSeconds, CancellationToken cancellationToken) => Attribute(timeline, operations.Select(static o => new OperationWindows(o.LocalId, o.WindowsByTrace)).ToList(), idleCapSeconds, cancellationToken);

    /// <summary>Attributes time: per-operation and per-trace durations plus per-trace occurrence detail.</summary>
    /// <param name="timeline">The loaded event timeline.</param>
    /// <param name="operations">The operations whose windows to attribute. The FULL event timeline and the FULL set work because
    /// every operation's windows are already full-timeline; an Apply set attributes by passing the letter-set operations.</param>
    /// <param name="idleCapSeconds">The Time-tab idle cap, in seconds.</param>
    /// <param name="cancellationToken">Cancels between per-operation passes.</param>
    /// <returns>The attribution result; the per-trace totals follow the event timeline's trace order.</returns>
    public static TimeAttributionResult Attribute(EventTimeline timeline, IReadOnlyList<OperationWindows> operations, int idleCapSeconds, CancellationToken cancellationToken)
    {
        // The cap is converted once and passed as a double to every ActiveTime call below.
        double cap = idleCapSeconds;
        Dictionary<int, OperationTime> byOperation = new();
        // Every trace collects the windows of all operations, appended without merging. Windows
        // from different operations that overlap are each added.
        Dictionary<long, List<EventWindow>> routineSpansByTrace = [];

        foreach (OperationWindows operation in operations)
        {
            // Cancellation is checked once per operation, not once per window.
            cancellationToken.ThrowIfCancellationRequested();
            List<double> activePerOccurrence = [];

            foreach ((long traceId, IReadOnlyList<EventWindow> windows) in operation.WindowsByTrace)
            {
                // Every trace id in an operation's windows is looked up in the timeline, whether
                // or not it is in TraceIds.
                TraceEvents trace = timeline.Of(traceId);
                foreach (EventWindow window in windows)
                {
                    // One entry per window across all traces, so Count is the operation's
                    // occurrence count. Example: windows of 10 s, 20 s and 30 s give average 20,
                    // total 60, count 3.
                    activePerOccurrence.Add(ActiveTime.Of(window, trace, cap));
                }

                if (!routineSpansByTrace.TryGetValue(traceId, out List<EventWindow>? spans))
                {
                    spans = [];
                    routineSpansByTrace.Add(traceId, spans);
                }

                spans.AddRange(windows);
            }

            // The total is taken with CompensatedSum rather than adding in the loop.
            double activeSum = CompensatedSum.Of(activePerOccurrence);
            // With no occurrences the average is 0, which avoids 0/0 giving NaN. A later entry
            // with the same OperationId overwrites an earlier one.
            byOperation[operation.OperationId] = new OperationTime(activePerOccurrence.Count > 0 ? activeSum / activePerOccurrence.Count : 0d, activeSum, activePerOccurrence.Count);
        }

        // Rows follow the timeline's trace order. Traces that no operation touches still get a
        // row.
        List<TraceTime> traces = new(timeline.TraceIds.Count);
        foreach (long traceId in timeline.TraceIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A trace with no routine windows gets an empty list instead of null.
            traces.Add(TraceTimeOf(traceId, timeline.Of(traceId), routineSpansByTrace.GetValueOrDefault(traceId) ?? new List<EventWindow>(), cap));
        }

        return new TimeAttributionResult(byOperation, traces, Occurrences(timeline, operations, cap, cancellationToken));
    }

    /// <summary>One trace's totals: routine is the active time within the chosen operations' windows, active covers the whole trace; span is first-to-last epoch.</summary>
    /// <param name="traceId">The trace's raw identifier.</param>
    /// <param name="events">The trace's epochs, operation ids, and dominants.</param>
    /// <param name="routineWindows">The union of every fully-in-trace occurrence of every chosen operation.</param>
    /// <param name="cap">The Time-tab idle cap, in seconds.</param>
    /// <returns>The trace's time triple.</returns>
    private static TraceTime TraceTimeOf(long traceId, TraceEvents events, IReadOnlyList<EventWindow> routineWindows, double cap)
    {
        // The whole-trace window runs from the first to the last event index. An empty trace uses
        // window (0, 0).
        EventWindow whole = events.Count > 0 ? new EventWindow(events.EventIndexes[0], events.EventIndexes[^1]) : new EventWindow(0, 0);
        // Min and Max, not the first and last elements, so the span does not depend on epoch
        // order. An empty trace gets 0 for both bounds and for the date.
        double firstEpoch = events.Count > 0 ? events.Epochs.Min() : 0d;
        double lastEpoch = events.Count > 0 ? events.Epochs.Max() : 0d;
        return new TraceTime(traceId, ActiveTime.Routine(routineWindows, events, cap), ActiveTime.Of(whole, events, cap), firstEpoch, lastEpoch, EpochSeconds.UtcDate(firstEpoch));
    }

    /// <summary>The per-trace occurrence lists: every window scored and resolved with per-row app/target dominants.</summary>
    /// <param name="timeline">The loaded event timeline.</param>
    /// <param name="operations">The operations whose windows feed the occurrences.</param>
    /// <param name="cap">The Time-tab idle cap, in seconds.</param>
    /// <param name="cancellationToken">Cancels between per-operation passes.</param>
    /// <returns>Every known trace mapped to its occurrences, in operation order, then window order.</returns>
    private static IReadOnlyDictionary<long, IReadOnlyList<OperationOccurrence>> Occurrences(EventTimeline timeline, IReadOnlyList<OperationWindows> operations, double cap, CancellationToken cancellationToken)
    {
        // Every timeline trace is seeded with an empty list, so traces without occurrences still
        // appear. Traces that appear only in windows are added below.
        Dictionary<long, List<OperationOccurrence>> byTrace = timeline.TraceIds.ToDictionary(static traceId => traceId, static _ => new List<OperationOccurrence>());
        foreach (OperationWindows operation in operations)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach ((long traceId, IReadOnlyList<EventWindow> windows) in operation.WindowsByTrace)
            {
                TraceEvents trace = timeline.Of(traceId);
                if (!byTrace.TryGetValue(traceId, out List<OperationOccurrence>? occurrences))
                {
                    occurrences = [];
                    byTrace.Add(traceId, occurrences);
                }

                foreach (EventWindow window in windows)
                {
                    // A window whose first or last event index is not in the trace is dropped
                    // here. This list can therefore hold fewer entries than the occurrence count
                    // in ByOperation.
                    if (trace.TryIndexOf(window.FirstEvent, out int firstPosition) && trace.TryIndexOf(window.LastEvent, out int lastPosition))
                    {
                        // The duration uses the same ActiveTime.Of call as the per-operation pass,
                        // so the two agree for every window kept here.
                        occurrences.Add(new OperationOccurrence(operation.OperationId, trace.Epochs[firstPosition], trace.Epochs[lastPosition], ActiveTime.Of(window, trace, cap), Dominant(trace.Applications, firstPosition, lastPosition), Dominant(trace.Targets, firstPosition, lastPosition)));
                    }
                }
            }
        }

        return byTrace.ToDictionary(static entry => entry.Key, static entry => (IReadOnlyList<OperationOccurrence>)entry.Value);
    }

    /// <summary>The most common non-empty value in an inclusive range, or the empty string (JS <c>dominant(vals, i, j)</c>).</summary>
    /// <param name="values">The per-event values, parallel to the trace's epochs; empty means "nothing to report".</param>
    /// <param name="startPosition">Window start position within the trace.</param>
    /// <param name="endPosition">Window end position, inclusive.</param>
    /// <returns>The most common non-empty value, or the empty string if the range has none.</returns>
    private static string Dominant(IReadOnlyList<string> values, int startPosition, int endPosition)
    {
        // Both bounds are inclusive. Empty values are never counted, so "" cannot win over a real
        // value.
        FirstSeenCounter<string> counts = new();
        for (int position = startPosition; position <= endPosition; position++)
        {
            if (values[position].Length > 0)
            {
                counts.Add(values[position], 1d);
            }
        }

        // A range with only empty values returns "", which TraceRows turns into NULL.
        return counts.MostCommon() ?? "";
    }
}

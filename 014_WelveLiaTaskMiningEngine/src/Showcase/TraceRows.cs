using WelveLia.TaskMining.Engine.Apply;
using WelveLia.TaskMining.Engine.Time;

namespace WelveLia.TaskMining.Engine.Showcase;

/// <summary>Conversions from the open set result to the <c>traceOperations</c> / <c>traces</c> rows — shared by showcase and session.</summary>
internal static class TraceRows
{
    /// <summary>The trace-operation rows: per (trace, operation occurrence), empty text as NULL.</summary>
    /// <param name="occurrencesByTrace">Per-trace occurrence detail from time attribution, in display order.</param>
    /// <returns>The trace-operation rows, per-trace position ascending.</returns>
    internal static IReadOnlyList<TraceOperationRow> TraceOperations(IReadOnlyList<(long TraceId, IReadOnlyList<WelveLia.TaskMining.Engine.Time.OperationOccurrence> Occurrences)> occurrencesByTrace)
    {
        List<TraceOperationRow> rows = [];
        foreach ((long traceId, IReadOnlyList<WelveLia.TaskMining.Engine.Time.OperationOccurrence> occurrences) in occurrencesByTrace)
        {
            // The index is the position within the trace's own list and restarts at 0 for every
            // trace.
            for (int index = 0; index < occurrences.Count; index++)
            {
                WelveLia.TaskMining.Engine.Time.OperationOccurrence occurrence = occurrences[index];
                // Empty application or target text becomes NULL. Dominant returns "" when a window
                // has no non-empty value.
                rows.Add(new TraceOperationRow(traceId, index, occurrence.OperationId, occurrence.StartEpoch, occurrence.EndEpoch, occurrence.DurationSeconds, NullIfEmpty(occurrence.Application), NullIfEmpty(occurrence.Target)));
            }
        }

        return rows;
    }

    /// <summary>The trace rows: routine and active seconds, the UTC date, and the epoch span.</summary>
    /// <param name="traces">Per-trace time attribution, in display order.</param>
    /// <returns>The trace rows in display order.</returns>
    internal static IReadOnlyList<TraceTimeRow> TraceTimes(IReadOnlyList<TraceTime> traces) => traces.Select(static trace => new TraceTimeRow(trace.TraceId, trace.RoutineSeconds, trace.ActiveSeconds, trace.Date, trace.FirstEpoch, trace.LastEpoch)).ToList();

    /// <summary>JS <c>x || null</c> for the operation dominants: the empty string becomes NULL, anything else passes through.</summary>
    /// <param name="text">An operation dominant; empty means "NULL".</param>
    /// <returns>NULL for an empty string, otherwise the value.</returns>
    private static string? NullIfEmpty(string text) => text.Length > 0 ? text : null;
}

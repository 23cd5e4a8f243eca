/*
 * Turns traces into flat export rows, one per event. Each row holds the case, the activity, the
 * next activity in time order as its target, start and end times, a whole-second duration and
 * attribute values in a fixed column order. The column order is computed first and passed to row
 * building, so every row's value list matches the attribute header in length and order. Known
 * attributes keep their given order, and keys found only in events follow, sorted ordinally. An
 * absent key or a null attribute map gives a null value.
 */
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.BiExports;

namespace WelveLia.Mining.Algorithms.BiExports;

internal static class BiExportEventLogBuilder
{
    #region methods solid

    public static BiExportEventLog Build(
        IReadOnlyList<EventTrace> traces,
        IReadOnlyList<string> knownAttributeOrder)
    {
        var attributeOrder = BuildAttributeOrder(traces, knownAttributeOrder);

        return new(attributeOrder, BuildRows(traces, attributeOrder));
    }

    #endregion

    #region methods calculate

    private static IReadOnlyList<string> BuildAttributeOrder(
        IReadOnlyList<EventTrace> traces,
        IReadOnlyList<string> knownAttributeOrder)
    {
        var known = knownAttributeOrder.ToHashSet(StringComparer.Ordinal);
        var discovered = traces
            .SelectMany(trace => trace.Events)
            .SelectMany(activityEvent => activityEvent.Attributes?.Keys ?? [])
            .Where(key => !known.Contains(key))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal);

        IReadOnlyList<string> combined = [.. knownAttributeOrder, .. discovered];

        return combined;
    }

    private static IReadOnlyList<BiExportEventRow> BuildRows(
        IReadOnlyList<EventTrace> traces,
        IReadOnlyList<string> attributeOrder)
    {
        var rows = new List<BiExportEventRow>();
        // Ids run on across all traces from 1, so they are unique in the whole log, not per case.
        long nextEventId = 1;

        foreach (var trace in traces)
        {
            var events = trace.Events.OrderBy(activityEvent => activityEvent.Timestamp).ToList();

            for (var index = 0; index < events.Count; index++)
            {
                var current = events[index];
                var next = index + 1 < events.Count ? events[index + 1] : null;
                // The last event of a case has no target; its row ends at its
                // own timestamp.
                var end = next?.Timestamp ?? current.Timestamp;

                rows.Add(new(
                    nextEventId++,
                    trace.CaseId,
                    current.ActivityName,
                    next?.ActivityName,
                    current.Timestamp,
                    end,
                    RoundToSeconds(end - current.Timestamp),
                    attributeOrder
                        .Select(key => current.Attributes?.GetValueOrDefault(key))
                        .ToList()));
            }
        }

        return rows;
    }

    /// <summary>
    /// Rounds half away from zero, so 1.5 s gives 2 and 2.5 s gives 3. Decimal division keeps the
    /// tick-to-second step free of floating-point error.
    /// </summary>
    private static long RoundToSeconds(TimeSpan duration) =>
        (long)Math.Round(
            duration.Ticks / (decimal)TimeSpan.TicksPerSecond,
            MidpointRounding.AwayFromZero);

    #endregion
}

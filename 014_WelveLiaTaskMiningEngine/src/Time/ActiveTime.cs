/*
 * Adds up the time spent between consecutive events of a trace, counting each gap only up to a
 * cap, over a window of event indexes. Merge sorts windows and joins any that overlap. Routine
 * merges windows first and then adds the per-window totals with CompensatedSum. Of depends on
 * TraceEvents being sorted by event index.
 */
using WelveLia.TaskMining.Engine.Common;
using WelveLia.TaskMining.Engine.Operations;

namespace WelveLia.TaskMining.Engine.Time;

/// <summary>
/// Sums the capped gap between consecutive events inside a window.
/// </summary>
public static class ActiveTime
{
    public static double Of(EventWindow window, TraceEvents events, double cap)
    {
        double total = 0;
        // This is the first position whose event index is at or after FirstEvent; if there is
        // none, or it lies past LastEvent, the window holds no event and the total is 0.
        int start = events.LowerBound(window.FirstEvent);
        if (start >= events.Count || events.EventIndexes[start] > window.LastEvent)
        {
            return total;
        }

        // Starting at start + 1 pairs each event with its predecessor inside the window, so a
        // one-event window gives 0; epochs 10, 12, 40 with cap 5 give gaps 2 and 28, so 2 + 5 = 7.
        for (int position = start + 1;
            position < events.Count && events.EventIndexes[position] <= window.LastEvent;
            position++)
        {
            double gap = events.Epochs[position] - events.Epochs[position - 1];
            // Epochs that go backwards count as no time instead of lowering the total.
            if (gap < 0)
            {
                gap = 0;
            }
            total += Math.Min(gap, cap);
        }

        return total;
    }

    /// <summary>
    /// Merges windows that share an event. Overlapping windows count their gaps
    /// once, not twice.
    /// </summary>
    public static IReadOnlyList<EventWindow> Merge(IEnumerable<EventWindow> windows)
    {
        var merged = new List<EventWindow>();
        foreach (EventWindow window in windows.OrderBy(window => window.FirstEvent)
            .ThenBy(window => window.LastEvent))
        {
            // Because the test is <=, windows that share an endpoint also join: [1,3] and [3,5]
            // become [1,5].
            if (merged.Count > 0 && window.FirstEvent <= merged[^1].LastEvent)
            {
                merged[^1] = merged[^1] with
                {
                    LastEvent = Math.Max(merged[^1].LastEvent, window.LastEvent),
                };
                continue;
            }
            merged.Add(window);
        }

        return merged;
    }

    public static double Routine(IEnumerable<EventWindow> windows, TraceEvents events, double cap)
    {
        return CompensatedSum.Of(Merge(windows).Select(window => Of(window, events, cap)));
    }
}

/*
 * Measures per case how long an activity lasted, taking the gap to the next event in time order.
 * CaseMaxSojourns measures from each occurrence of one activity to the event that follows it, and
 * TransitionMaxSojourns measures only where the `from` activity is directly followed by the `to`
 * activity. Each method sorts every trace's events by timestamp and keeps the largest gap in
 * hours. A case appears in the result only if the activity or pair occurs in it. Null or empty
 * traces, or an empty activity name, give an empty list.
 */
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

public static class ActivitySojournAnalyzer
{
    public static IReadOnlyList<(string CaseId, double Hours)> CaseMaxSojourns(IReadOnlyList<EventTrace>? traces, string activity)
    {
        if (traces is null || traces.Count == 0 || string.IsNullOrEmpty(activity))
            return Array.Empty<(string, double)>();
        var result = new List<(string, double)>();
        foreach (var trace in traces)
        {
            // LINQ OrderBy is a stable sort, so events with equal timestamps keep their original
            // relative order and give a gap of 0 hours.
            var events = trace.Events.OrderBy(activityEvent => activityEvent.Timestamp).ToList();
            bool found = false;
            // Starting at 0 means an occurrence that is the trace's last event still yields an
            // entry, with 0 hours.
            double maxHours = 0;
            for (int index = 0; index < events.Count; index++)
            {
                if (events[index].ActivityName != activity)
                {
                    continue;
                }
                found = true;
                // For example, with A at 0h, B at 2h, A at 3h and C at 8h, the occurrences of A
                // give 2 and 5 hours, so the case reports 5.
                double hours = index + 1 < events.Count
                    ? (events[index + 1].Timestamp - events[index].Timestamp).TotalHours
                    : 0;
                if (hours > maxHours)
                {
                    maxHours = hours;
                }
            }
            // Cases without the activity are left out instead of being reported with 0 hours.
            if (found)
            {
                result.Add((trace.CaseId, maxHours));
            }
        }
        return result;
    }

    public static IReadOnlyList<(string CaseId, double Hours)> TransitionMaxSojourns(IReadOnlyList<EventTrace>? traces, string from, string to)
    {
        if (traces is null || traces.Count == 0
            || string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to))
            return Array.Empty<(string, double)>();
        var result = new List<(string, double)>();
        foreach (var trace in traces)
        {
            var events = trace.Events.OrderBy(activityEvent => activityEvent.Timestamp).ToList();
            bool found = false;
            double maxHours = 0;
            // The loop stops one event early because each step reads the following event; traces
            // with fewer than two events add nothing.
            for (int index = 0; index + 1 < events.Count; index++)
            {
                // Only adjacent events in time order count, so `from`, then another activity, then
                // `to` is not matched.
                if (events[index].ActivityName != from || events[index + 1].ActivityName != to)
                {
                    continue;
                }
                found = true;
                double hours = (events[index + 1].Timestamp - events[index].Timestamp).TotalHours;
                if (hours > maxHours)
                {
                    maxHours = hours;
                }
            }
            if (found)
            {
                result.Add((trace.CaseId, maxHours));
            }
        }
        return result;
    }
}

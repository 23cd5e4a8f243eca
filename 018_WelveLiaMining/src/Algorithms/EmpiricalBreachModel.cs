/*
 * Builds per-activity and overall breach counts from the reference traces once, then answers each
 * prefix query from the bucket of the prefix's latest activity. A trace counts as breached when
 * the span from its earliest to its latest event exceeds slaHours. Null traces act as an empty
 * history, and the counts are never changed after construction.
 */
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Оценка вероятности срыва SLA: для частичного кейса доля нарушивших SLA среди
/// исторических кейсов, прошедших ту же текущую активность, с откатом на общую долю
/// нарушений для активностей, не встречавшихся в истории.
/// </summary>
public sealed class EmpiricalBreachModel
{
    private readonly IReadOnlyDictionary<string, (int Breached, int Total)> _byActivity;
    private readonly (int Breached, int Total) _overall;

    public EmpiricalBreachModel(IReadOnlyList<EventTrace> referenceTraces, double slaHours)
    {
        var byActivity = new Dictionary<string, (int Breached, int Total)>();
        var overallBreached = 0;
        var overallTotal = 0;

        foreach (var trace in referenceTraces ?? Array.Empty<EventTrace>())
        {
            if (trace.Events.Count == 0)
            {
                continue;
            }

            var ordered = trace.Events.OrderBy(activityEvent => activityEvent.Timestamp).ToList();
            // The comparison is strict, so a trace lasting exactly slaHours is not a breach.
            var breached = (ordered[^1].Timestamp - ordered[0].Timestamp).TotalHours > slaHours;
            overallTotal++;
            if (breached)
            {
                overallBreached++;
            }

            // Distinct makes an activity repeated within one trace add to its bucket only once, so
            // Total counts the traces that visited it.
            foreach (var activity in ordered.Select(activityEvent => activityEvent.ActivityName).Distinct())
            {
                var current = byActivity.GetValueOrDefault(activity);
                byActivity[activity] = (current.Breached + (breached ? 1 : 0), current.Total + 1);
            }
        }

        _byActivity = byActivity;
        _overall = (overallBreached, overallTotal);
    }

    public double PredictBreachProbability(IReadOnlyList<ActivityEvent> prefix)
    {
        if (prefix == null || prefix.Count == 0)
        {
            return 0;
        }

        var currentActivity = prefix.OrderBy(activityEvent => activityEvent.Timestamp).Last().ActivityName;
        // For example, an activity seen in 4 traces, 1 of them breached, gives 0.25. An activity
        // never seen in history uses the overall ratio, and an empty history gives 0.
        var bucket = _byActivity.TryGetValue(currentActivity, out var found) ? found : _overall;
        return bucket.Total > 0 ? (double)bucket.Breached / bucket.Total : 0;
    }
}

/*
 * Records, for every event of every reference trace, the hours from that event to the trace's last
 * event, grouped by activity name and also pooled. A prefix is then predicted as the median of the
 * bucket for its latest activity. Events are sorted by timestamp within each trace, and the
 * collections are fixed after construction.
 */
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Базовая эмпирическая модель остаточного времени: медиана остаточного времени
/// в часах из всех исторических трасс, прошедших ту же текущую активность, с откатом на
/// объединённое распределение.
/// </summary>
public sealed class EmpiricalRemainingModel
{
    private readonly IReadOnlyDictionary<string, List<double>> _remainingByActivity;
    private readonly IReadOnlyList<double> _allRemaining;

    public EmpiricalRemainingModel(IReadOnlyList<EventTrace> referenceTraces)
    {
        var byActivity = new Dictionary<string, List<double>>();
        var all = new List<double>();

        foreach (var trace in referenceTraces ?? Array.Empty<EventTrace>())
        {
            if (trace.Events.Count == 0)
            {
                continue;
            }

            var ordered = trace.Events.OrderBy(activityEvent => activityEvent.Timestamp).ToList();
            var finish = ordered[^1].Timestamp;
            foreach (var activityEvent in ordered)
            {
                // The final event adds 0, and an activity repeated within a trace adds one value
                // per occurrence.
                var remaining = (finish - activityEvent.Timestamp).TotalHours;
                if (!byActivity.TryGetValue(activityEvent.ActivityName, out var bucket))
                {
                    bucket = new List<double>();
                    byActivity[activityEvent.ActivityName] = bucket;
                }

                bucket.Add(remaining);
                all.Add(remaining);
            }
        }

        _remainingByActivity = byActivity;
        _allRemaining = all;
    }

    public double Predict(IReadOnlyList<ActivityEvent> prefix)
    {
        if (prefix == null || prefix.Count == 0)
        {
            return 0;
        }

        // OrderBy is stable, so among events sharing the latest timestamp, the one listed last in
        // the prefix is taken.
        var currentActivity = prefix.OrderBy(activityEvent => activityEvent.Timestamp).Last().ActivityName;
        var values = _remainingByActivity.TryGetValue(currentActivity, out var bucket) ? bucket : _allRemaining;
        return Percentile(values, 0.5);
    }

    private static double Percentile(IReadOnlyList<double> values, double percentile)
    {
        if (values.Count == 0)
        {
            return 0;
        }

        // This sorts a new list on each call, so the bucket lists held in the dictionary keep
        // their insertion order.
        var ordered = values.OrderBy(value => value).ToList();
        if (ordered.Count == 1)
        {
            return ordered[0];
        }

        // Interpolates linearly between neighbouring sorted values. For [2, 5, 9, 10] at 0.5,
        // position 1.5 gives 5·0.5 + 9·0.5 = 7. For [1, 4, 8], position 1 is whole and returns 4.
        var position = percentile * (ordered.Count - 1);
        var lower = (int)Math.Floor(position);
        var upper = (int)Math.Ceiling(position);
        if (lower == upper)
        {
            return ordered[lower];
        }

        var fraction = position - lower;
        return ordered[lower] * (1.0 - fraction) + ordered[upper] * fraction;
    }
}

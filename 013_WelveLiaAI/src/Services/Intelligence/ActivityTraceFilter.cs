/*
 * Narrows event traces to those containing at least one included activity and no excluded
 * activity, and turns an activity set into an order-independent string used in cache keys.
 */
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>
/// Restricts traces to include/exclude activities before downstream intelligence tools.
/// </summary>
internal static class ActivityTraceFilter
{
    public static IReadOnlyList<EventTrace> Apply(
        IReadOnlyList<EventTrace>? traces,
        IReadOnlySet<string>? includeActivities,
        IReadOnlySet<string>? excludeActivities)
    {
        if (traces is null || traces.Count == 0)
        {
            return traces ?? [];
        }

        var hasInclude = includeActivities is { Count: > 0 };
        var hasExclude = excludeActivities is { Count: > 0 };
        if (!hasInclude && !hasExclude)
        {
            return traces;
        }

        // Both tests look at every event of a trace: with include {A} and exclude {C}, a trace A,B
        // is kept but A,C is dropped even though it contains A.
        return traces
            .Where(trace =>
                (!hasInclude || trace.Events.Any(activityEvent => includeActivities!.Contains(activityEvent.ActivityName))) &&
                (!hasExclude || !trace.Events.Any(activityEvent => excludeActivities!.Contains(activityEvent.ActivityName))))
            .ToList();
    }

    public static string Fingerprint(IReadOnlySet<string>? activities)
    {
        if (activities is null || activities.Count == 0)
        {
            return string.Empty;
        }

        // Ordinal sorting makes {b, a} and {a, b} both give "a|b".
        return string.Join('|', activities.OrderBy(activity => activity, StringComparer.Ordinal));
    }
}

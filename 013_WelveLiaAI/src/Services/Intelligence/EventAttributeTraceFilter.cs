/*
 * Narrows traces to the events whose attributes pass the given filters, with "Or" needing any
 * filter and other combinators needing every filter. The event-level filtering itself is handed to
 * ScenarioTraceTransformer.KeepEvents.
 */
using WelveLia.AI.Models.Ocel;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

internal static class EventAttributeTraceFilter
{
    public static IReadOnlyList<EventTrace> Apply(
        IReadOnlyList<EventTrace> traces,
        IReadOnlyList<EventAttributeFilter>? eventFilters,
        AttributeFilterCombinator combinator)
    {
        // A null or empty filter list returns the input list itself, untouched.
        if (eventFilters is not { Count: > 0 })
            return traces;
        var before = traces;
        Func<ActivityEvent, bool> predicate = combinator == AttributeFilterCombinator.Or
            ? activityEvent => eventFilters.Any(filter => filter.Matches(activityEvent.Attributes))
            : activityEvent => eventFilters.All(filter => filter.Matches(activityEvent.Attributes));
        traces = ScenarioTraceTransformer.KeepEvents(traces, predicate);
        // The empty-trace pass runs only when KeepEvents hands back a new list instance, and it
        // drops traces left with no events.
        if (!ReferenceEquals(before, traces))
            traces = traces.Where(trace => trace.Events.Count > 0).ToList();
        return traces;
    }
}

/*
 * Summarizes who did the work in a set of event traces as three views: handovers between
 * consecutive differing resources within each case, the number of distinct cases each resource
 * touched per period, and event counts per resource and activity. Analyze uses the given period
 * granularity or infers one from the data span, then runs three builders that each scan every
 * trace on their own. All three add to one shared set of resource names, which is returned sorted.
 * Every view skips events that have no "resource" attribute.
 */
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

public static class ResourceAnalyzer
{
    private const string ResourceKey = "resource";

    public static ResourceAnalysisResult Analyze(
        IReadOnlyList<EventTrace> traces,
        PeriodGranularity? granularity = null
    )
    {
        // Empty input returns empty views with Day granularity, without asking PeriodHelper for a
        // span or granularity.
        if (traces.Count == 0)
        {
            return new ResourceAnalysisResult(
                Array.Empty<HandoverEntry>(),
                Array.Empty<WorkloadEntry>(),
                Array.Empty<ResourceActivityEntry>(),
                Array.Empty<string>(),
                PeriodGranularity.Day
            );
        }

        var totalSpan = PeriodHelper.ComputeDataSpan(traces);
        var effectiveGranularity = granularity ?? PeriodHelper.InferGranularity(totalSpan);

        // Each builder adds every resource it meets, so the set ends up the same whichever builder
        // runs first.
        var uniqueResources = new HashSet<string>();

        // 1. Handover Matrix: for each case, sort events, find resource transitions A → B
        var handoverMatrix = BuildHandoverMatrix(traces, uniqueResources);

        // 2. Workload Series: per resource per period, distinct case IDs
        var workloadSeries = BuildWorkloadSeries(traces, effectiveGranularity, uniqueResources);

        // 3. Resource ↔ Activity Matrix: cross-count of resource × activity
        var resourceActivityMatrix = BuildResourceActivityMatrix(traces, uniqueResources);

        // Sorted with the default string comparer, which compares by culture rather than
        // ordinally.
        var sortedResources = uniqueResources
            .OrderBy(resource => resource)
            .ToList();

        return new ResourceAnalysisResult(
            handoverMatrix,
            workloadSeries,
            resourceActivityMatrix,
            sortedResources,
            effectiveGranularity
        );
    }

    /// <summary>
    /// Returns null when the event has no attribute dictionary or no "resource" key; a present
    /// value is returned as stored.
    /// </summary>
    private static string? GetResource(ActivityEvent eventItem)
    {
        if (eventItem.Attributes == null)
        {
            return null;
        }

        return eventItem.Attributes.TryGetValue(ResourceKey, out var resource)
            ? resource
            : null;
    }

    private static List<HandoverEntry> BuildHandoverMatrix(
        IReadOnlyList<EventTrace> traces,
        HashSet<string> uniqueResources
    )
    {
        var counts = new Dictionary<(string From, string To), int>();

        foreach (var trace in traces)
        {
            // Stable sort by timestamp, so events with equal timestamps keep their stored order
            // when deciding who handed over to whom.
            var sorted = trace.Events
                .OrderBy(eventItem => eventItem.Timestamp)
                .ToList();

            string? previousResource = null;
            foreach (var eventItem in sorted)
            {
                var resource = GetResource(eventItem);
                if (resource == null)
                {
                    continue;
                }

                uniqueResources.Add(resource);

                // Skipped events do not reset previousResource, so A, (no resource), B still
                // counts A→B. Repeats of one resource are not handovers: A, A, B, A gives A→B = 1
                // and B→A = 1.
                if (previousResource != null && previousResource != resource)
                {
                    var key = (previousResource, resource);
                    counts[key] = counts.GetValueOrDefault(key) + 1;
                }

                previousResource = resource;
            }
        }

        // Entries come out in dictionary enumeration order, unsorted.
        return counts
            .Select(pair => new HandoverEntry(pair.Key.From, pair.Key.To, pair.Value))
            .ToList();
    }

    private static List<WorkloadEntry> BuildWorkloadSeries(
        IReadOnlyList<EventTrace> traces,
        PeriodGranularity granularity,
        HashSet<string> uniqueResources
    )
    {
        // resource → period → set of case IDs
        var resourcePeriodCases = new Dictionary<string, Dictionary<DateOnly, HashSet<string>>>();

        foreach (var trace in traces)
        {
            foreach (var eventItem in trace.Events)
            {
                var resource = GetResource(eventItem);
                if (resource == null)
                {
                    continue;
                }

                uniqueResources.Add(resource);
                // Events are keyed by the start date of the period that contains their timestamp
                // at the chosen granularity.
                var period = PeriodHelper.GetPeriodStart(eventItem.Timestamp, granularity);

                if (!resourcePeriodCases.TryGetValue(resource, out var periods))
                {
                    periods = new Dictionary<DateOnly, HashSet<string>>();
                    resourcePeriodCases[resource] = periods;
                }

                if (!periods.TryGetValue(period, out var cases))
                {
                    cases = new HashSet<string>();
                    periods[period] = cases;
                }

                // A set, so a case with several events by the same resource in one period counts
                // once for that period.
                cases.Add(trace.CaseId);
            }
        }

        var result = new List<WorkloadEntry>();
        foreach (var (resource, periods) in resourcePeriodCases)
        {
            // Periods are ascending within each resource; the resources themselves follow
            // dictionary enumeration order.
            foreach (var (period, cases) in periods.OrderBy(pair => pair.Key))
            {
                result.Add(new WorkloadEntry(resource, period, cases.Count));
            }
        }

        return result;
    }

    private static List<ResourceActivityEntry> BuildResourceActivityMatrix(
        IReadOnlyList<EventTrace> traces,
        HashSet<string> uniqueResources
    )
    {
        var counts = new Dictionary<(string Resource, string Activity), int>();

        foreach (var trace in traces)
        {
            foreach (var eventItem in trace.Events)
            {
                var resource = GetResource(eventItem);
                if (resource == null)
                {
                    continue;
                }

                uniqueResources.Add(resource);
                var key = (resource, eventItem.ActivityName);
                // Counts events rather than cases: one resource doing the same activity three
                // times in one case adds 3.
                counts[key] = counts.GetValueOrDefault(key) + 1;
            }
        }

        return counts
            .Select(pair => new ResourceActivityEntry(pair.Key.Resource, pair.Key.Activity, pair.Value))
            .ToList();
    }
}

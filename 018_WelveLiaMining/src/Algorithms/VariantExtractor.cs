/*
 * Groups traces whose timestamp-ordered activity names match exactly, and describes each group as
 * a variant with its case ids, share of all traces and average duration. Variants are sorted by
 * case count descending. Ties keep the order in which each sequence first appeared, because
 * GroupBy and the sort preserve order. FindHappyPath reuses Extract limited to one variant.
 */
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Groups traces by full activity order and builds process variants.
/// </summary>
public sealed class VariantExtractor
{
    public IReadOnlyList<ProcessVariant> Extract(IReadOnlyList<EventTrace> traces, int? maxVariants = null)
    {
        ArgumentNullException.ThrowIfNull(traces);

        if (traces.Count == 0)
            return Array.Empty<ProcessVariant>();

        var variants = traces
            .GroupBy(trace => BuildSequenceKey(trace))
            .Select(group => BuildVariant(group, traces.Count))
            .OrderByDescending(variant => variant.CaseCount)
            .ToList();

        // A limit of zero or less yields an empty list.
        return maxVariants.HasValue ? variants.Take(maxVariants.Value).ToList() : variants;
    }

    /// <summary>
    /// Finds the process’s typical path — the activity sequence followed by the largest group
    /// of cases. Returns null when there are no traces.
    /// </summary>
    public ProcessVariant? FindHappyPath(IReadOnlyList<EventTrace> traces)
    {
        IReadOnlyList<ProcessVariant> topVariants = Extract(traces, maxVariants: 1);
        return topVariants.Count > 0 ? topVariants[0] : null;
    }

    /// <summary>
    /// Length prefixes keep keys unambiguous. "ab", "c" becomes "2:ab1:c", while "a", "bc" becomes
    /// "1:a2:bc".
    /// </summary>
    internal static string BuildSequenceKey(EventTrace trace) =>
        string.Concat(trace.Events
            .OrderBy(eventItem => eventItem.Timestamp)
            .Select(eventItem => $"{eventItem.ActivityName.Length}:{eventItem.ActivityName}"));

    private static ProcessVariant BuildVariant(IGrouping<string, EventTrace> group, int totalCases)
    {
        EventTrace firstTrace = group.First();
        // All traces in a group share the key, so the first trace's order stands for the group.
        IReadOnlyList<string> sequence = firstTrace.Events
            .OrderBy(eventItem => eventItem.Timestamp)
            .Select(eventItem => eventItem.ActivityName)
            .ToList();

        IReadOnlyList<string> caseIds = group.Select(trace => trace.CaseId).ToList();
        // The average is taken in ticks, and the cast truncates any fraction.
        TimeSpan averageCaseDuration = TimeSpan.FromTicks((long)group.Average(trace => CalculateTraceDuration(trace).Ticks));
        // For example, 3 cases out of 12 traces give 25%.
        double frequencyPercent = 100.0 * caseIds.Count / totalCases;

        return new ProcessVariant(sequence, caseIds.Count, frequencyPercent, averageCaseDuration, caseIds);
    }

    private static TimeSpan CalculateTraceDuration(EventTrace trace)
    {
        // Traces with fewer than two events count as zero duration and still pull the average
        // down.
        if (trace.Events.Count < 2)
            return TimeSpan.Zero;

        IReadOnlyList<ActivityEvent> ordered = trace.Events
            .OrderBy(eventItem => eventItem.Timestamp)
            .ToList();

        return ordered[^1].Timestamp - ordered[0].Timestamp;
    }
}

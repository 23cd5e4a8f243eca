/*
 * Narrows a trace list by variant fingerprints and builds a stable key for a fingerprint set. A
 * trace's fingerprint comes from its activity names ordered by timestamp, with ties keeping their
 * original order; a set's key comes from its members sorted ordinally.
 */
using WelveLia.AI.Services.Discovery;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>Filters traces by included / excluded variant fingerprints.</summary>
internal static class VariantTraceFilter
{
    public static IReadOnlyList<EventTrace> Apply(
        IReadOnlyList<EventTrace>? traces,
        IReadOnlySet<string>? includeVariants,
        IReadOnlySet<string>? excludeVariants)
    {
        // Null yields an empty array; an empty list is returned unchanged.
        if (traces is null || traces.Count == 0)
            return traces ?? Array.Empty<EventTrace>();

        var hasInclude = includeVariants is { Count: > 0 };
        var hasExclude = excludeVariants is { Count: > 0 };
        if (!hasInclude && !hasExclude)
            return traces;

        return traces
            .Where(trace =>
            {
                var fingerprint = FingerprintOf(trace);
                // Include applies only when non-empty, and exclusion wins on overlap: include {A}
                // with exclude {A} keeps nothing.
                return (!hasInclude || includeVariants!.Contains(fingerprint))
                    && (!hasExclude || !excludeVariants!.Contains(fingerprint));
            })
            .ToList();
    }

    /// <summary>Fingerprint of the trace's activity sequence ordered by timestamp.</summary>
    public static string FingerprintOf(EventTrace trace) =>
        VariantFingerprint.Compute(trace.Events
            .OrderBy(activityEvent => activityEvent.Timestamp)
            .Select(activityEvent => activityEvent.ActivityName));

    /// <summary>Stable key for a set of variants (ordinal order, '|'-separated).</summary>
    public static string Fingerprint(IReadOnlySet<string>? variants)
    {
        if (variants is null || variants.Count <= 0)
            return string.Empty;

        // Example: {"b","a"} gives "a|b" whatever the set's order; a null or empty set gives an
        // empty string.
        return string.Join('|', variants.OrderBy(variant => variant, StringComparer.Ordinal));
    }
}

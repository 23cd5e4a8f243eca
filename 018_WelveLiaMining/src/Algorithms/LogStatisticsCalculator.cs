namespace WelveLia.Mining.Algorithms;

using WelveLia.Mining.Models;

/// <summary>
/// Calculates basic event-log statistics. Pure computation: no I/O, no side effects,
/// deterministic — identical input always produces an identical result.
/// </summary>
public sealed class LogStatisticsCalculator
{
    /// <summary>
    /// Computes statistics for the trace collection; identical input yields an identical result,
    /// and each trace counts as one case.
    /// </summary>
    /// <param name="traces">Traces to analyse; must not be null.</param>
    /// <returns>
    /// Case and activity counts, the single-case-variant ratio and the average events per case;
    /// an all-zero result when <paramref name="traces"/> is empty.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="traces"/> is null.</exception>
    public LogStatistics Calculate(IReadOnlyList<EventTrace> traces)
    {
        ArgumentNullException.ThrowIfNull(traces);

        if (traces.Count == 0)
        {
            // Returning early avoids dividing by a zero case count below.
            return new LogStatistics(0, 0, 0, 0, 0);
        }

        var variantSupport = new Dictionary<string, int>(StringComparer.Ordinal);
        var activityNames = new HashSet<string>(StringComparer.Ordinal);
        var totalEvents = 0L;

        foreach (var trace in traces)
        {
            // Traces with the same sequence key share a variant, and keys are compared ordinally.
            var key = VariantExtractor.BuildSequenceKey(trace);
            variantSupport[key] = variantSupport.GetValueOrDefault(key) + 1;

            foreach (var activityEvent in trace.Events)
            {
                activityNames.Add(activityEvent.ActivityName);
            }

            totalEvents += trace.Events.Count;
        }

        // The ratio is taken over cases, not variants. For example, 10 cases with 3 variants, 2 of
        // which occur once, give 0.2.
        var singleCaseVariants = variantSupport.Values.Count(caseCount => caseCount == 1);

        return new LogStatistics(
            traces.Count,
            activityNames.Count,
            variantSupport.Count,
            (double)singleCaseVariants / traces.Count,
            (double)totalEvents / traces.Count);
    }
}

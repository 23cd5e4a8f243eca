/*
 * Prepares process variants for the stable layout. Prepare collapses consecutive repeats, wraps
 * each sequence in start and end markers, and merges variants that normalize to the same sequence
 * by adding their case counts. It returns the result ordered ordinally by joined key.
 * BuildEdgeWeights sums case counts over consecutive pairs of those prepared sequences.
 * SortByImportance ranks the variations with those weights.
 */
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.StableLayout;

namespace WelveLia.Mining.Algorithms.StableLayout;

public static class VariationPreparer
{
    #region methods solid

    public static IReadOnlyList<LayoutVariation> Prepare(
        IReadOnlyList<ProcessVariant> variants)
    {
        ArgumentNullException.ThrowIfNull(variants);

        var aggregated = new Dictionary<string, (List<string> Activities, int CaseCount)>(StringComparer.Ordinal);

        // Повторы подряд схлопываются, вариация обрамляется виртуальными
        // началом и концом; вариации без активностей пропускаются.
        foreach (var variant in variants)
        {
            var activities = CollapseAndWrap(variant.ActivitySequence);

            // A count of 2 means only the markers, so the variant had no activities.
            if (activities.Count == 2)
            {
                continue;
            }

            // A, A, B and A, B both become START, A, B, END, share one key and add their case
            // counts.
            var key = string.Join("→", activities);

            if (aggregated.TryGetValue(key, out var entry))
            {
                aggregated[key] = (entry.Activities, entry.CaseCount + variant.CaseCount);
            }
            else
            {
                aggregated[key] = (activities, variant.CaseCount);
            }
        }

        return aggregated
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new LayoutVariation(
                pair.Value.Activities,
                pair.Value.CaseCount))
            .ToList();
    }

    public static IReadOnlyDictionary<(string Source, string Target), long> BuildEdgeWeights(
        IReadOnlyList<LayoutVariation> variations)
    {
        ArgumentNullException.ThrowIfNull(variations);

        var weights = new Dictionary<(string Source, string Target), long>();

        // Повторы одной активности подряд уже убраны на уровне вариации.
        foreach (var variation in variations)
        {
            for (var index = 0; index < variation.Activities.Count - 1; index++)
            {
                var edge = (variation.Activities[index], variation.Activities[index + 1]);
                // A variation with 10 cases on START→A→B→END adds 10 to each of its three edges.
                weights[edge] = weights.GetValueOrDefault(edge) + variation.CaseCount;
            }
        }

        return weights;
    }

    public static IReadOnlyList<LayoutVariation> SortByImportance(
        IReadOnlyList<LayoutVariation> variations,
        IReadOnlyDictionary<(string Source, string Target), long> edgeWeights)
    {
        ArgumentNullException.ThrowIfNull(variations);
        ArgumentNullException.ThrowIfNull(edgeWeights);

        // Equal importance falls back to the joined sequence, so the order is deterministic.
        return variations
            .OrderByDescending(variation => Importance(variation, edgeWeights))
            .ThenBy(
                variation => string.Join("→", variation.Activities),
                StringComparer.Ordinal)
            .ToList();
    }

    #endregion

    #region methods calculate

    private static double Importance(
        LayoutVariation variation,
        IReadOnlyDictionary<(string Source, string Target), long> edgeWeights)
    {
        double sumOfSquares = 0;

        for (var index = 0; index < variation.Activities.Count - 1; index++)
        {
            var weight = (double)edgeWeights.GetValueOrDefault(
                (variation.Activities[index], variation.Activities[index + 1]));

            sumOfSquares += weight * weight;
        }

        var countFactor = (double)variation.CaseCount;
        // Example: edge weights 3 and 4 give 25, and with 2 cases importance is 25·4 = 100,
        // returned as 10000. Squaring non-negative values keeps their order but widens the gaps.
        var importance = sumOfSquares * countFactor * countFactor;

        return importance * importance;
    }

    private static List<string> CollapseAndWrap(IReadOnlyList<string> sequence)
    {
        var activities = new List<string> { "▶ START" };

        foreach (var activity in sequence)
        {
            if (activities[^1] != activity)
            {
                activities.Add(activity);
            }
        }

        activities.Add("■ END");

        return activities;
    }

    #endregion
}

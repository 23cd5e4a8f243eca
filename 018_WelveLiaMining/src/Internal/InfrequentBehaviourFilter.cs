/*
 * Builds a new set of directly-follows aggregates in two stages. First it drops every activity
 * below the minimum frequency, along with every edge, start entry and end entry that involves one.
 * Then, only when the noise threshold is positive, it prunes by share of a maximum frequency. The
 * result is assembled from fresh dictionaries rather than by editing the input's collections.
 */
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Internal;

/// <summary>
/// Removes infrequent behaviour from a pair of directly-follows aggregates.
/// </summary>
/// <remarks>
/// <para>
/// Activities below the minimum frequency are dropped. Directly-follows edges are
/// pruned against the most frequent edge leaving the same source activity. Start and
/// end activity frequencies are pruned against the most frequent start or end activity.
/// </para>
/// </remarks>
internal static class InfrequentBehaviourFilter
{
    public static DirectlyFollowsAggregates Apply(DirectlyFollowsAggregates aggregates, double noiseThreshold, int minActivityFrequency)
    {
        ArgumentNullException.ThrowIfNull(aggregates);

        // The comparison is `>=`, so an activity exactly at the minimum frequency survives.
        var survivingActivities = aggregates.ActivityFrequencies
            .Where(entry => entry.Value >= minActivityFrequency)
            .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal);

        // When no activity survives, the shared Empty instance is returned and all edge, start and
        // end data is discarded.
        if (survivingActivities.Count == 0)
        {
            return DirectlyFollowsAggregates.Empty;
        }

        var retainedEdges = new Dictionary<ActivityPair, int>();
        foreach (var (pair, frequency) in aggregates.DirectlyFollowsFrequencies)
        {
            // An edge is kept only when both its source and its target survived.
            if (survivingActivities.ContainsKey(pair.Source) && survivingActivities.ContainsKey(pair.Target))
            {
                retainedEdges[pair] = frequency;
            }
        }

        var startFrequencies = Restrict(aggregates.StartActivityFrequencies, survivingActivities);
        var endFrequencies = Restrict(aggregates.EndActivityFrequencies, survivingActivities);

        // A threshold of 0 or below skips relative pruning, so the counts are only restricted to
        // surviving activities.
        if (noiseThreshold > 0)
        {
            retainedEdges = FilterEdges(retainedEdges, noiseThreshold);
            startFrequencies = FilterByShareOfMaximum(startFrequencies, noiseThreshold);
            endFrequencies = FilterByShareOfMaximum(endFrequencies, noiseThreshold);
        }

        return new DirectlyFollowsAggregates(
            survivingActivities,
            retainedEdges,
            startFrequencies,
            endFrequencies);
    }

    private static Dictionary<ActivityPair, int> FilterEdges(
        Dictionary<ActivityPair, int> edges,
        double noiseThreshold)
    {
        // Finds the highest frequency among the edges leaving each source activity.
        var maximumBySource = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (pair, frequency) in edges)
        {
            if (frequency > maximumBySource.GetValueOrDefault(pair.Source))
            {
                maximumBySource[pair.Source] = frequency;
            }
        }

        var retainedEdges = new Dictionary<ActivityPair, int>(edges.Count);
        foreach (var (pair, frequency) in edges)
        {
            // For example, with A→B at 10 and A→C at 3, a threshold of 0.5 sets the cutoff at 5
            // and drops A→C, while 0.2 keeps both. With a threshold at or below 1, the strongest
            // edge from each source always stays.
            if (frequency >= maximumBySource[pair.Source] * noiseThreshold)
            {
                retainedEdges[pair] = frequency;
            }
        }

        return retainedEdges;
    }

    private static Dictionary<string, int> FilterByShareOfMaximum(
        Dictionary<string, int> frequencies,
        double noiseThreshold)
    {
        // An empty map is returned as it is, which avoids calling Max on no values.
        if (frequencies.Count == 0)
        {
            return frequencies;
        }

        int maximum = frequencies.Values.Max();
        var retained = new Dictionary<string, int>(frequencies.Count, StringComparer.Ordinal);

        foreach (var (activity, frequency) in frequencies)
        {
            // With starts {A: 8, B: 1} and a threshold of 0.2, the cutoff is 1.6, so only A stays.
            if (frequency >= maximum * noiseThreshold)
            {
                retained[activity] = frequency;
            }
        }

        return retained;
    }

    /// <summary>
    /// Copies only the entries whose activity is among the surviving activities.
    /// </summary>
    private static Dictionary<string, int> Restrict(
        IReadOnlyDictionary<string, int> frequencies,
        Dictionary<string, int> survivingActivities)
    {
        var retained = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (activity, frequency) in frequencies)
        {
            if (survivingActivities.ContainsKey(activity))
            {
                retained[activity] = frequency;
            }
        }

        return retained;
    }
}

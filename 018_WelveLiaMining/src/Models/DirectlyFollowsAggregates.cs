using System.Collections.Generic;

namespace WelveLia.Mining.Models;

/// <summary>
/// Dictionary-backed query helpers over an in-memory <see cref="DirectlyFollowsGraph"/>.
/// Missing keys resolve to zero.
/// </summary>
public sealed record DirectlyFollowsAggregates(
    IReadOnlyDictionary<string, int> ActivityFrequencies,
    IReadOnlyDictionary<ActivityPair, int> DirectlyFollowsFrequencies,
    IReadOnlyDictionary<string, int> StartActivityFrequencies,
    IReadOnlyDictionary<string, int> EndActivityFrequencies)
{
    /// <summary>
    /// Gets an empty aggregate set. Used by callers that need a typed default
    /// instead of null.
    /// </summary>
    public static DirectlyFollowsAggregates Empty { get; } = new(
        new Dictionary<string, int>(System.StringComparer.Ordinal),
        new Dictionary<ActivityPair, int>(),
        new Dictionary<string, int>(System.StringComparer.Ordinal),
        new Dictionary<string, int>(System.StringComparer.Ordinal));

    /// <summary>
    /// Gets the total directly-follows count for one ordered pair. Missing
    /// pairs return zero rather than throwing.
    /// </summary>
    public int FollowsCount(string source, string target)
    {
        return DirectlyFollowsFrequencies.GetValueOrDefault(new ActivityPair(source, target));
    }

    /// <summary>
    /// Builds aggregate query structures from an in-memory graph. Synthetic
    /// START and END entries from the graph are excluded from the inner
    /// maps: <see cref="StartActivityFrequencies"/> and
    /// <see cref="EndActivityFrequencies"/> already expose every trace's
    /// boundary tally, and keeping them out of <see cref="DirectlyFollowsFrequencies"/>
    /// guarantees no key in any of the four maps contains a sentinel name.
    /// </summary>
    public static DirectlyFollowsAggregates FromDfg(DirectlyFollowsGraph graph)
    {
        System.ArgumentNullException.ThrowIfNull(graph);

        var activityFrequencies = new Dictionary<string, int>(System.StringComparer.Ordinal);
        foreach (DfgNode node in graph.Nodes)
        {
            // Sentinels are matched by name, not by the IsStart/IsEnd flags. A flagged node with
            // another name is still counted.
            if (IsSynthetic(node.ActivityName))
            {
                continue;
            }

            // Plain assignment, so if two nodes share a name, the last node's frequency wins. Edge
            // tallies below are summed instead.
            activityFrequencies[node.ActivityName] = node.Frequency;
        }

        var directlyFollowsFrequencies = new Dictionary<ActivityPair, int>();
        var startActivityFrequencies = new Dictionary<string, int>(System.StringComparer.Ordinal);
        var endActivityFrequencies = new Dictionary<string, int>(System.StringComparer.Ordinal);

        foreach (DfgEdge edge in graph.Edges)
        {
            // Both checks use ordinal string equality against the reserved names.
            bool sourceIsStart = edge.Source == DirectlyFollowsGraph.StartActivityName;
            bool targetIsEnd = edge.Target == DirectlyFollowsGraph.EndActivityName;

            if (sourceIsStart && !targetIsEnd)
            {
                // Summed so that repeated START→X edges add up to one start tally for X.
                startActivityFrequencies[edge.Target] =
                    startActivityFrequencies.GetValueOrDefault(edge.Target) + edge.Frequency;
                continue;
            }

            if (targetIsEnd && !sourceIsStart)
            {
                endActivityFrequencies[edge.Source] =
                    endActivityFrequencies.GetValueOrDefault(edge.Source) + edge.Frequency;
                continue;
            }

            // Reached only when both flags are true.
            if (sourceIsStart || targetIsEnd)
            {
                // START→END edges are left out of every map.
                continue;
            }

            var key = new ActivityPair(edge.Source, edge.Target);
            // Duplicate edges for the same ordered pair are summed, not overwritten. For example,
            // two A→B edges of 3 and 4 give FollowsCount("A", "B") == 7. Self-loops such as A→A
            // are stored here as ordinary pairs.
            directlyFollowsFrequencies[key] = directlyFollowsFrequencies.GetValueOrDefault(key) + edge.Frequency;
        }

        return new DirectlyFollowsAggregates(
            activityFrequencies,
            directlyFollowsFrequencies,
            startActivityFrequencies,
            endActivityFrequencies);
    }

    private static bool IsSynthetic(string activityName)
    {
        return activityName == DirectlyFollowsGraph.StartActivityName
            || activityName == DirectlyFollowsGraph.EndActivityName;
    }
}

/*
 * Matches two graphs by activity name for nodes and by (source, target) for edges. Lookups come
 * from candidate dictionaries and baseline key sets. A first pass over baseline items marks each
 * one Removed or Changed. A second pass over candidate items adds, as Added, only those the
 * baseline lacked. The output lists baseline order first, then new items in candidate order.
 * Values for a side that lacks an item are filled with 0 or TimeSpan.Zero.
 */
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Computes the visual diff between two DFGs (left = baseline / before, right = candidate / after),
/// tagging each node and edge with a diff status. The baseline and candidate frequencies and
/// durations are carried in the same record so a renderer can show "125 → 89" alongside the colour
/// without a second pass over the inputs.
/// </summary>
public sealed class DfgDiffBuilder
{
    /// <summary>
    /// Changed is given to every item present on both sides, even when all values are equal, so
    /// consumers compare the paired numbers themselves. ToDictionary throws ArgumentException if
    /// the candidate holds two nodes with the same name or two edges with the same endpoints.
    /// </summary>
    public DfgDiff Build(DirectlyFollowsGraph baseline, DirectlyFollowsGraph candidate)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(candidate);

        // Names use the default string comparer, which is ordinal and case-sensitive, so names
        // differing only in case do not match.
        var candidateNodesByName = candidate.Nodes.ToDictionary(node => node.ActivityName);
        var baselineNodeNames = baseline.Nodes.Select(node => node.ActivityName).ToHashSet();
        // The capacity is the sum of both sides, which is the size reached when nothing matches.
        var nodes = new List<DfgDiffNode>(baseline.Nodes.Count + candidate.Nodes.Count);

        foreach (var baselineNode in baseline.Nodes)
        {
            var matchingCandidate = candidateNodesByName.GetValueOrDefault(baselineNode.ActivityName);
            nodes.Add(new DfgDiffNode(
                baselineNode.ActivityName,
                matchingCandidate is null ? DfgDiffStatus.Removed : DfgDiffStatus.Changed,
                baselineNode.IsStart,
                baselineNode.IsEnd,
                baselineNode.Frequency,
                matchingCandidate?.Frequency ?? 0,
                baselineNode.MedianDuration,
                matchingCandidate?.MedianDuration ?? TimeSpan.Zero,
                baselineNode.AvgDuration,
                matchingCandidate?.AvgDuration ?? TimeSpan.Zero));
        }

        foreach (var candidateNode in candidate.Nodes)
        {
            if (baselineNodeNames.Contains(candidateNode.ActivityName))
            {
                continue;
            }
            nodes.Add(new DfgDiffNode(
                candidateNode.ActivityName,
                DfgDiffStatus.Added,
                candidateNode.IsStart,
                candidateNode.IsEnd,
                0,
                candidateNode.Frequency,
                TimeSpan.Zero,
                candidateNode.MedianDuration,
                TimeSpan.Zero,
                candidateNode.AvgDuration));
        }

        // Edge keys are value tuples, so two edges match only when both source and target compare
        // equal.
        var candidateEdges = candidate.Edges.ToDictionary(edge => (edge.Source, edge.Target));
        var baselineEdgeKeys = baseline.Edges.Select(edge => (edge.Source, edge.Target)).ToHashSet();
        var edges = new List<DfgDiffEdge>(baseline.Edges.Count + candidate.Edges.Count);

        foreach (var baselineEdge in baseline.Edges)
        {
            var matchingCandidate = candidateEdges.GetValueOrDefault((baselineEdge.Source, baselineEdge.Target));
            edges.Add(new DfgDiffEdge(
                baselineEdge.Source,
                baselineEdge.Target,
                matchingCandidate is null ? DfgDiffStatus.Removed : DfgDiffStatus.Changed,
                baselineEdge.Frequency,
                matchingCandidate?.Frequency ?? 0,
                baselineEdge.MedianDuration,
                matchingCandidate?.MedianDuration ?? TimeSpan.Zero,
                baselineEdge.AvgDuration,
                matchingCandidate?.AvgDuration ?? TimeSpan.Zero));
        }

        foreach (var candidateEdge in candidate.Edges)
        {
            if (baselineEdgeKeys.Contains((candidateEdge.Source, candidateEdge.Target)))
            {
                continue;
            }
            edges.Add(new DfgDiffEdge(
                candidateEdge.Source,
                candidateEdge.Target,
                DfgDiffStatus.Added,
                0,
                candidateEdge.Frequency,
                TimeSpan.Zero,
                candidateEdge.MedianDuration,
                TimeSpan.Zero,
                candidateEdge.AvgDuration));
        }

        return new DfgDiff(nodes, edges);
    }
}

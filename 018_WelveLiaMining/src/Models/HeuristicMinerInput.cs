/*
 * Bundles directly-follows aggregates with length-two loop counts for a heuristic miner; FromDfg
 * builds both from a graph, and LoopCount reads the counts.
 */
using System.Collections.Generic;

namespace WelveLia.Mining.Models;

public sealed record HeuristicMinerInput(
    DirectlyFollowsAggregates Aggregates,
    IReadOnlyDictionary<ActivityPair, int> LengthTwoLoopFrequencies)
{
    public static HeuristicMinerInput FromDfg(
        DirectlyFollowsGraph graph,
        IReadOnlyDictionary<ActivityPair, int>? lengthTwoLoops = null)
        => new(
            DirectlyFollowsAggregates.FromDfg(graph),
            lengthTwoLoops ?? new Dictionary<ActivityPair, int>());

    /// <summary>
    /// A pair absent from the map counts as 0, so when FromDfg gets no loops every LoopCount is 0.
    /// </summary>
    public int LoopCount(string outerActivity, string innerActivity)
        => LengthTwoLoopFrequencies.GetValueOrDefault(new ActivityPair(outerActivity, innerActivity), 0);
}

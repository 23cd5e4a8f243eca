using System;
using System.Collections.Generic;
using System.Linq;
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Internal;
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Directly-follows-graph Inductive Miner, built on the directly-follows cut detector. The miner
/// works on the DFG view of the log: frequency-tuned noise filtering drops infrequent arcs. When a
/// level is directly-follows-graph-cut-free it tries a self-loop rediscovery (DFG back arcs
/// forming a repeated block) before any flower fallback, then applies a noise-escalation ladder
/// (&lt;c&gt;noise-escalation-factor&lt;/c&gt; = 1.5, at most
/// &lt;c&gt;max-noise-escalation-steps&lt;/c&gt; = 3 applications): on a detector miss, the noise
/// threshold is raised by this fixed factor up to this cap before the terminal-flower
/// path, which runs only once the ladder is exhausted.
/// </summary>
public sealed class InductiveMiner
{
    /// <summary>The fixed per-step noise escalation factor.</summary>
    private const double NoiseLadderFactor = 1.5;
    /// <summary>At most this many noise escalations per recursion level before falling back to a flower.</summary>
    private const int MaxNoiseLadderSteps = 3;
    /// <summary>Starting threshold used when the ladder escalates from a zero / unset base threshold.</summary>
    private const double LadderSeedThreshold = 0.05;

    /// <summary>
    /// Discovers a process tree from directly-follows aggregates using frequency-tuned noise
    /// filtering over the DFG-native cut detection pass, the repeated-block (self-loop) pass, and
    /// the terminal-flower invariant fallback.
    /// </summary>
    /// <param name="aggregates">Activity and DFG frequencies. Never mutated.</param>
    /// <param name="options">Noise controls; defaults to a noise threshold of 0.2 and a minimum activity frequency of 1.</param>
    /// <returns>The discovered tree plus a flower-fallback counter.</returns>
    public InductiveMinerResult Discover(
        DirectlyFollowsAggregates aggregates,
        InductiveMinerOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(aggregates);
        // With no options, the noise threshold is 0.2 and the minimum activity frequency is 1.
        var settings = options ?? new InductiveMinerOptions(0.2, 1);
        // One counter is threaded by ref through every recursion level, so the result counts
        // flower fallbacks across the whole tree.
        var flowerFallbackCount = 0;
        var tree = Build(aggregates, settings, ladderStep: 0, ref flowerFallbackCount);
        return new InductiveMinerResult(tree, flowerFallbackCount);
    }

    private static ProcessTree Build(
        DirectlyFollowsAggregates aggregates,
        InductiveMinerOptions settings,
        int ladderStep,
        ref int flowerFallbackCount)
    {
        // Each ladder step re-filters this level's original aggregates at the higher threshold,
        // rather than filtering the already filtered result again.
        var filtered = InfrequentBehaviourFilter.Apply(
            aggregates,
            EffectiveThreshold(settings.NoiseThreshold, ladderStep),
            settings.MinActivityFrequency);

        // Filtering can remove every activity, and an empty level becomes a silent step.
        if (filtered.ActivityFrequencies.Count == 0)
        {
            return new SilentLeaf();
        }

        if (filtered.ActivityFrequencies.Count == 1)
        {
            return BuildSingleActivity(filtered);
        }

        var graph = ActivityReachability.Build(filtered);
        var cut = DirectlyFollowsCutFinder.Find(graph);
        if (cut is null)
        {
            // No cut: try the self-loop rediscovery (back-arc block) before escalating noise or
            // falling back to a terminal flower.
            var repeated = TryBuildRepeatedBlock(filtered, settings, ref flowerFallbackCount);
            if (repeated is not null)
            {
                return repeated;
            }

            // The same level is retried with the unfiltered aggregates and the next step. Steps 1
            // to 3 run before the flower.
            if (ladderStep < MaxNoiseLadderSteps)
            {
                return Build(aggregates, settings, ladderStep + 1, ref flowerFallbackCount);
            }

            // This is reached only once this level's ladder is used up.
            flowerFallbackCount++;
            return BuildFlower(filtered);
        }

        var children = new List<ProcessTree>(cut.Parts.Count);
        foreach (var part in cut.Parts)
        {
            var projected = Project(filtered, graph, part);
            // Each child restarts at ladder step 0, so every sublevel gets its own escalations
            // from the configured threshold.
            children.Add(Build(projected, settings, ladderStep: 0, ref flowerFallbackCount));
        }

        return new ProcessTreeOperatorNode(cut.Operator, children);
    }

    /// <summary>
    /// Self-loop rediscovery. After noise filtering, DFG arcs running from an end activity to a
    /// start activity (an end-to-start join) are dropped as repeated-block transfers (modelled as
    /// the loop redo branch). When the residual arcs yield a structural body, the miner emits
    /// <c>Loop(T', 𝜏)</c>; when they yield only a choice-of-leaves flat shape the
    /// pipeline falls back to the invariant Flower.
    /// </summary>
    private static ProcessTree? TryBuildRepeatedBlock(
        DirectlyFollowsAggregates aggregates,
        InductiveMinerOptions settings,
        ref int flowerFallbackCount)
    {
        // Detect back-arc transfers: a source with an end frequency AND a target with a
        // start frequency indicates repeated-block transfer (end-to-start join).
        var retainedFrequencies = new Dictionary<ActivityPair, int>();
        // Only membership in the start and end sets decides a back arc. Their counts are not used.
        var hasBackArcs = false;
        foreach (var (arc, frequency) in aggregates.DirectlyFollowsFrequencies)
        {
            var isBackArc = aggregates.EndActivityFrequencies.ContainsKey(arc.Source)
                      && aggregates.StartActivityFrequencies.ContainsKey(arc.Target);
            if (isBackArc)
            {
                hasBackArcs = true;
                continue;
            }

            retainedFrequencies[arc] = frequency;
        }

        if (!hasBackArcs)
        {
            return null;
        }

        // Boundaries and activity sets are preserved: back-arcs model the loop redo branch,
        // and the boundaries remain meaningful for nested loop/sequence cuts.
        var residual = aggregates with
        {
            DirectlyFollowsFrequencies = retainedFrequencies,
        };

        // Fallbacks inside the body go to a private counter and are added only if the body is
        // kept. A rejected body counts as one fallback instead.
        var subTries = 0;
        // The residual keeps the same start and end sets but none of the arcs that pass the
        // back-arc test against them.
        var body = Build(residual, settings, ladderStep: 0, ref subTries);

        // If the residual model is a pure choice-of-leaves flower, we cannot extract a
        // structural body. In that case we defer to the invariant Flower so the pipeline still
        // emits a sound, deterministic tree.
        if (IsChoiceOfLeaves(body))
        {
            flowerFallbackCount++;
            return BuildFlower(aggregates);
        }

        flowerFallbackCount += subTries;

        return new ProcessTreeOperatorNode(
            ProcessTreeOperator.Loop,
            [body, new SilentLeaf()]);
    }

    private static bool IsChoiceOfLeaves(ProcessTree tree)
    {
        if (tree is not ProcessTreeOperatorNode { Operator: ProcessTreeOperator.ExclusiveChoice } choice)
        {
            return false;
        }

        // A choice with a single child is not treated as a flat shape and is kept as a loop body.
        if (choice.Children.Count < 2)
        {
            return false;
        }

        return choice.Children.All(child => child is ActivityLeaf or SilentLeaf);
    }

    private static ProcessTree BuildSingleActivity(DirectlyFollowsAggregates aggregates)
    {
        // This is the only key, since the caller calls this only when the count is exactly one.
        var activity = aggregates.ActivityFrequencies.Keys.First();
        var leaf = new ActivityLeaf(activity);
        // An arc from the activity to itself means it repeats, which gives Loop(a, τ).
        if (aggregates.FollowsCount(activity, activity) <= 0)
        {
            return leaf;
        }

        return new ProcessTreeOperatorNode(
            ProcessTreeOperator.Loop,
            [leaf, new SilentLeaf()]);
    }

    private static ProcessTree BuildFlower(DirectlyFollowsAggregates aggregates)
    {
        // The capacity covers the silent leaf plus one leaf per activity.
        var children = new List<ProcessTree>(aggregates.ActivityFrequencies.Count + 1)
        {
            new SilentLeaf(),
        };

        // An ordinal sort makes the child order independent of dictionary order and culture.
        foreach (var name in aggregates.ActivityFrequencies.Keys.OrderBy(name => name, StringComparer.Ordinal))
        {
            children.Add(new ActivityLeaf(name));
        }

        return new ProcessTreeOperatorNode(ProcessTreeOperator.Loop, children);
    }

    private static double EffectiveThreshold(double configuredThreshold, int ladderStep)
    {
        if (ladderStep == 0)
        {
            return configuredThreshold;
        }

        // A zero or negative threshold starts from 0.05, so escalation still rises above zero. For
        // example, 0.2 gives 0.3, 0.45, 0.675, and 0 gives 0.075, 0.1125, 0.16875. The result is
        // capped at 1.
        var basis = configuredThreshold > 0 ? configuredThreshold : LadderSeedThreshold;
        return Math.Min(1, basis * Math.Pow(NoiseLadderFactor, ladderStep));
    }

    private static DirectlyFollowsAggregates Project(
        DirectlyFollowsAggregates aggregates,
        ActivityReachability graph,
        ActivityPart part)
    {
        var partActivities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var index in part.Activities.EnumerateSetBits())
        {
            partActivities.Add(graph.Activities[index]);
        }

        var activityFrequencies = new Dictionary<string, int>(partActivities.Count, StringComparer.Ordinal);
        foreach (var activity in partActivities)
        {
            // Activities missing from this level's frequencies get 0.
            activityFrequencies[activity] = aggregates.ActivityFrequencies.GetValueOrDefault(activity);
        }

        var arcs = new Dictionary<ActivityPair, int>();
        foreach (var (arc, frequency) in aggregates.DirectlyFollowsFrequencies)
        {
            // Only arcs with both ends inside the part are kept. Arcs that cross the cut are still
            // read from the unprojected aggregates for the boundary counts.
            if (!partActivities.Contains(arc.Source) || !partActivities.Contains(arc.Target))
            {
                continue;
            }

            arcs[arc] = frequency;
        }

        var starts = BoundaryFrequencies(aggregates, graph, part.StartActivities, partActivities, aggregates.StartActivityFrequencies, isEntry: true);
        var ends = BoundaryFrequencies(aggregates, graph, part.EndActivities, partActivities, aggregates.EndActivityFrequencies, isEntry: false);

        return new DirectlyFollowsAggregates(activityFrequencies, arcs, starts, ends);
    }

    private static Dictionary<string, int> BoundaryFrequencies(
        DirectlyFollowsAggregates aggregates,
        ActivityReachability graph,
        BitRow boundary,
        HashSet<string> partActivities,
        IReadOnlyDictionary<string, int> levelFrequencies,
        bool isEntry)
    {
        var frequencies = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var index in boundary.EnumerateSetBits())
        {
            var activity = graph.Activities[index];
            // An activity that already starts or ends cases at this level keeps that count.
            if (levelFrequencies.TryGetValue(activity, out var frequency))
            {
                frequencies[activity] = frequency;
                continue;
            }

            // Otherwise the count sums the arcs entering it from outside the part, or leaving it
            // to the outside. For example, X→B 3 and Y→B 2 with X and Y outside give a start count
            // of 5.
            var derived = 0;
            foreach (var outside in graph.Activities)
            {
                if (partActivities.Contains(outside))
                {
                    continue;
                }

                derived += isEntry
                    ? aggregates.FollowsCount(outside, activity)
                    : aggregates.FollowsCount(activity, outside);
            }

            // The floor of 1 keeps a boundary activity with no crossing arcs at a positive count.
            frequencies[activity] = Math.Max(1, derived);
        }

        return frequencies;
    }
}

/*
 * Assigns each ranked activity a horizontal slot by grouping activities into sequences, summing
 * edge weights between sequences, and arranging each rank around a backbone. Build maps activities
 * to sequence ids and positions, then turns activity edges into undirected sequence weights. From
 * those weights it derives how strongly each non-backbone sequence links to the backbone and which
 * connected groups go to the left side. OrderRank then lays out every rank with these shared maps,
 * so the same sequence keeps the same side and relative slot in every rank.
 */
using WelveLia.Mining.Models.StableLayout;

namespace WelveLia.Mining.Algorithms.StableLayout;

/// <summary>
/// Combines global ranking with sequence connectivity and assigns stable horizontal positions to activities.
/// In every rank the activities of the lowest sequence id form the backbone, while weakly connected non-backbone components are balanced across the left and right sides.
/// </summary>
public sealed class GlobalOrderBuilder
{
    /// <summary>
    /// Builds the final per-rank ordering. Non-backbone components are split between the left and right side of the backbone.
    /// Returns an empty result if the ranking contains no activities.
    /// </summary>
    public GlobalOrderResult Build(GlobalRankingResult ranking, IReadOnlyDictionary<(string, string), long> edgeWeights)
    {
        ArgumentNullException.ThrowIfNull(ranking);
        ArgumentNullException.ThrowIfNull(edgeWeights);

        // An empty ranking returns before the rank count is taken, because Max over an empty key
        // set would throw.
        if (ranking.RankByActivity.Count == 0)
            return new GlobalOrderResult(Array.Empty<IReadOnlyList<string>>(), Array.Empty<string>());

        // Every rank activity gets a sequence id here, so the later dictionary lookups by activity
        // cannot miss.
        var sequenceByActivity = MapActivitiesToSequences(ranking);
        var positionInSequence = MapPositionsInSequences(ranking, sequenceByActivity);
        // Weights count only between different sequences, so connectivity describes how sequences
        // link, not single activities.
        var sequenceConnectivity = BuildSequenceConnectivity(edgeWeights, sequenceByActivity);

        var activitiesByRank = ranking.RankByActivity
            .GroupBy(pair => pair.Value)
            .ToDictionary(group => group.Key, group => group.Select(pair => pair.Key).ToList());
        // Rank numbers may have gaps; the rank count spans up to the highest rank, and gaps become
        // empty lists in the loop below.
        var rankCount = activitiesByRank.Keys.Max() + 1;

        // Each rank adds its smallest sequence id. For example, rank 0 holding sequences 0 and 2
        // and rank 1 holding 1 and 2 gives backbone {0, 1}. Sequence 2 is then a side sequence in
        // both ranks, because membership is checked per sequence, not per rank.
        var backboneSequenceIds = activitiesByRank.Values
            .Select(rankActivities => rankActivities.Min(activity => sequenceByActivity[activity]))
            .ToHashSet();
        var backboneConnectedness = ComputeBackboneConnectedness(sequenceConnectivity, backboneSequenceIds);
        var leftSideSequences = BalanceComponents(ranking, sequenceByActivity, sequenceConnectivity, backboneSequenceIds);

        var ranksHubsFirst = new List<IReadOnlyList<string>>(rankCount);
        for (var rank = 0; rank < rankCount; rank++)
        {
            if (!activitiesByRank.TryGetValue(rank, out var rankActivities))
            {
                ranksHubsFirst.Add(Array.Empty<string>());
                continue;
            }

            ranksHubsFirst.Add(OrderRank(
                rankActivities,
                sequenceByActivity,
                positionInSequence,
                backboneSequenceIds,
                backboneConnectedness,
                leftSideSequences));
        }

        // Extraction order is the first generated sequence as given, or empty when the ranking has
        // no sequences.
        var extractionOrder = ranking.Sequences.Count > 0 ? ranking.Sequences[0].Activities : Array.Empty<string>();
        return new GlobalOrderResult(ranksHubsFirst, extractionOrder);
    }

    /// <summary>
    /// Orders activities inside one rank: left-side activities first, then the backbone, then right-side activities.
    /// </summary>
    private static List<string> OrderRank(
        List<string> rankActivities,
        IReadOnlyDictionary<string, int> sequenceByActivity,
        IReadOnlyDictionary<string, int> positionInSequence,
        IReadOnlySet<int> backboneSequenceIds,
        IReadOnlyDictionary<int, long> backboneConnectedness,
        IReadOnlySet<int> leftSideSequences)
    {
        var backboneActivities = new List<string>();
        var leftSideActivities = new List<string>();
        var rightSideActivities = new List<string>();

        foreach (var activity in rankActivities)
        {
            var sequenceId = sequenceByActivity[activity];
            // Backbone membership is checked first, so a backbone sequence never lands on a side
            // even if it also appears in the left set.
            if (backboneSequenceIds.Contains(sequenceId))
                backboneActivities.Add(activity);
            else if (leftSideSequences.Contains(sequenceId))
                leftSideActivities.Add(activity);
            else
                rightSideActivities.Add(activity);
        }

        var orderedActivities = new List<string>(rankActivities.Count);

        // Left activities sort by rising connectedness, so the most strongly linked sequences sit
        // last, right next to the backbone. Sequences with no backbone link default to 0 and end
        // up on the outer edge.
        orderedActivities.AddRange(
            leftSideActivities
                .OrderBy(activity => backboneConnectedness.GetValueOrDefault(sequenceByActivity[activity]))
                .ThenBy(activity => sequenceByActivity[activity])
                .ThenBy(activity => positionInSequence[activity])
                .ThenBy(activity => activity, StringComparer.Ordinal));

        // Backbone activities sort by sequence id, then by position in that sequence, with the
        // ordinal name as the final tie-break.
        orderedActivities.AddRange(
            backboneActivities
                .OrderBy(activity => sequenceByActivity[activity])
                .ThenBy(activity => positionInSequence[activity])
                .ThenBy(activity => activity, StringComparer.Ordinal));
        // The right side uses descending connectedness, the mirror of the left. The strongest
        // links come first, again next to the backbone.
        orderedActivities.AddRange(
            rightSideActivities
                .OrderByDescending(activity => backboneConnectedness.GetValueOrDefault(sequenceByActivity[activity]))
                .ThenBy(activity => sequenceByActivity[activity])
                .ThenBy(activity => positionInSequence[activity])
                .ThenBy(activity => activity, StringComparer.Ordinal));

        return orderedActivities;
    }

    /// <summary>
    /// Splits weakly connected non-backbone components between left and right.
    /// Components are visited from largest to smallest and moved to the left side whenever that improves the balance of activity counts.
    /// </summary>
    private static HashSet<int> BalanceComponents(
        GlobalRankingResult ranking,
        IReadOnlyDictionary<string, int> sequenceByActivity,
        IReadOnlyDictionary<(int, int), long> connectivity,
        IReadOnlySet<int> backboneSequenceIds)
    {
        var parent = new Dictionary<int, int>();

        // Only non-backbone sequences take part. Backbone sequences stay fixed in the middle, and
        // their links never join side components.
        var mutableSequenceIds = sequenceByActivity.Values
            .Where(sequenceId => !backboneSequenceIds.Contains(sequenceId))
            .ToHashSet();

        foreach (var sequenceId in mutableSequenceIds)
            parent.TryAdd(sequenceId, sequenceId);

        // Union-find root lookup with path compression. An id missing from parent counts as its
        // own root.
        int Find(int sequenceId)
        {
            var root = sequenceId;
            while (parent.GetValueOrDefault(root, root) != root)
                root = parent[root];

            // The second pass points every node on the walked path straight at the root, which
            // shortens later lookups.
            while (parent.GetValueOrDefault(sequenceId, sequenceId) != root)
            {
                var next = parent[sequenceId];
                parent[sequenceId] = root;
                sequenceId = next;
            }

            return root;
        }

        // Only links between two side sequences merge components. A link through the backbone does
        // not join two side sequences.
        foreach (var ((sequenceA, sequenceB), _) in connectivity)
        {
            if (mutableSequenceIds.Contains(sequenceA) && mutableSequenceIds.Contains(sequenceB))
                parent[Find(sequenceA)] = Find(sequenceB);
        }

        // Size is the number of activities mapped to a sequence, so a component's size is the
        // activity total of its sequences.
        var sizeBySequence = sequenceByActivity.Values
            .GroupBy(sequenceId => sequenceId)
            .ToDictionary(group => group.Key, group => group.Count());

        // Larger components are placed first. Ties go to the component with the smaller lowest
        // sequence id, which keeps the split deterministic.
        var components = mutableSequenceIds
            .GroupBy(Find)
            .Select(group => (
                SequenceIds: group.ToList(),
                Size: group.Sum(sequenceId => sizeBySequence[sequenceId]),
                FirstSequenceId: group.Min()))
            .OrderByDescending(component => component.Size)
            .ThenBy(component => component.FirstSequenceId)
            .ToList();

        var leftSequences = new HashSet<int>();
        var leftSize = 0;
        // All components start on the right, and the greedy loop moves some of them to the left.
        var rightSize = components.Sum(component => component.Size);

        foreach (var component in components)
        {
            // Compares the imbalance after moving the component with the imbalance now. With sizes
            // 5, 3, 2 (total 10): moving 5 gives |5-5|=0 < 10, so it moves. Moving 3 next gives
            // |8-2|=6 ≥ 0, and moving 2 gives |7-3|=4 ≥ 0, so both stay right.
            var balanceBefore = Math.Abs((leftSize + component.Size) - (rightSize - component.Size));
            var balanceUnchanged = Math.Abs(leftSize - rightSize);
            // A move that does not strictly improve the balance is skipped, so ties keep the
            // component on the right.
            if (balanceBefore >= balanceUnchanged)
                continue;

            foreach (var sequenceId in component.SequenceIds)
                leftSequences.Add(sequenceId);

            leftSize += component.Size;
            rightSize -= component.Size;
        }

        return leftSequences;
    }

    /// <summary>
    /// Sums the connectivity from every non-backbone sequence to the backbone sequences.
    /// </summary>
    private static Dictionary<int, long> ComputeBackboneConnectedness(
        IReadOnlyDictionary<(int, int), long> connectivity,
        IReadOnlySet<int> backboneSequenceIds)
    {
        var valueBySequence = new Dictionary<int, long>();

        foreach (var ((sequenceA, sequenceB), value) in connectivity)
        {
            // Only pairs with exactly one backbone end count, and the weight goes to the
            // non-backbone end. Pairs with both ends on the backbone or both off it add nothing.
            if (backboneSequenceIds.Contains(sequenceB) && !backboneSequenceIds.Contains(sequenceA))
                valueBySequence[sequenceA] = valueBySequence.GetValueOrDefault(sequenceA) + value;

            if (backboneSequenceIds.Contains(sequenceA) && !backboneSequenceIds.Contains(sequenceB))
                valueBySequence[sequenceB] = valueBySequence.GetValueOrDefault(sequenceB) + value;
        }

        return valueBySequence;
    }

    /// <summary>
    /// Turns directed activity edges into undirected sequence-pair weights.
    /// </summary>
    private static Dictionary<(int, int), long> BuildSequenceConnectivity(
        IReadOnlyDictionary<(string, string), long> edgeWeights,
        IReadOnlyDictionary<string, int> sequenceByActivity)
    {
        var sequenceConnectivity = new Dictionary<(int, int), long>();
        foreach (var ((source, target), value) in edgeWeights)
        {
            // Edges with an unmapped endpoint, or with both ends in one sequence, are dropped.
            if (!sequenceByActivity.TryGetValue(source, out var sequenceSource) ||
                !sequenceByActivity.TryGetValue(target, out var sequenceTarget) ||
                sequenceSource == sequenceTarget)
            {
                continue;
            }

            // The smaller id goes first in the key, so both directions fall into one entry. For
            // example, a→b weight 3 and b→a weight 2, with a in sequence 1 and b in sequence 4,
            // give (1,4)=5.
            var key = sequenceSource < sequenceTarget ? (sequenceSource, sequenceTarget) : (sequenceTarget, sequenceSource);
            sequenceConnectivity[key] = sequenceConnectivity.GetValueOrDefault(key) + value;
        }

        return sequenceConnectivity;
    }

    /// <summary>
    /// Maps each activity to the id of its rank sequence. When an activity appears in several generated sequences, the first generated sequence wins.
    /// </summary>
    private static Dictionary<string, int> MapActivitiesToSequences(GlobalRankingResult ranking)
    {
        var sequenceByActivity = new Dictionary<string, int>();

        foreach (var sequence in ranking.Sequences)
        {
            foreach (var activity in sequence.Activities)
                sequenceByActivity.TryAdd(activity, sequence.Id);
        }

        // Ranked activities outside every generated sequence each get a new id of their own,
        // starting at the number of sequences. They are visited in ordinal name order, so the ids
        // come out the same on every run.
        var nextId = ranking.Sequences.Count;
        foreach (var activity in ranking.RankByActivity.Keys.OrderBy(name => name, StringComparer.Ordinal))
        {
            if (sequenceByActivity.TryAdd(activity, nextId))
                nextId++;
        }

        return sequenceByActivity;
    }

    /// <summary>
    /// Records the left-to-right position inside generated rank sequences. Activities outside any generated sequence get position 0.
    /// </summary>
    private static Dictionary<string, int> MapPositionsInSequences(
        GlobalRankingResult ranking,
        IReadOnlyDictionary<string, int> sequenceByActivity)
    {
        var positionInSequence = new Dictionary<string, int>();

        // First occurrence wins, in the same sequence order as the id mapping, so an activity's
        // position matches the sequence it was assigned to.
        foreach (var sequence in ranking.Sequences)
        {
            for (var position = 0; position < sequence.Activities.Count; position++)
                positionInSequence.TryAdd(sequence.Activities[position], position);
        }

        // Activities with no generated sequence get position 0, and the ordinal name tie-break in
        // OrderRank orders them.
        foreach (var activity in sequenceByActivity.Keys)
            positionInSequence.TryAdd(activity, 0);

        return positionInSequence;
    }
}

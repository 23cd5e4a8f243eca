using WelveLia.Mining.Models.StableLayout;

namespace WelveLia.Mining.Algorithms.StableLayout;

/// <summary>
/// Assigns every activity a vertical rank, one variation at a time. Earlier variations fix ranks;
/// later ones add only nodes and edges not seen yet and move existing ranks by relative amounts, so
/// input order decides the layout.
/// </summary>
public sealed class GlobalRankingBuilder
{
    #region methods solid

    /// <summary>
    /// Variations are expected in importance order, as from SortByImportance. Ranks may go negative
    /// while building and are shifted to start at 0 at the end.
    /// </summary>
    public GlobalRankingResult Build(IReadOnlyList<LayoutVariation> sortedVariations)
    {
        ArgumentNullException.ThrowIfNull(sortedVariations);

        var state = new RankingState();

        foreach (var variation in sortedVariations)
        {
            ProcessVariation(variation, state);
        }

        state.NormalizeRanks();

        return new GlobalRankingResult(state.Ranks, state.Sequences);
    }

    private static void ProcessVariation(LayoutVariation variation, RankingState state)
    {
        var activities = variation.Activities;
        NewRun? run = null;

        // Раскрываем вариацию в цепочки новых узлов и рёбер.
        // Узлы, ещё не вошедшие в другие последовательности, собираются в
        // одну цепочку.
        for (var position = 0; position < activities.Count; position++)
        {
            var activity = activities[position];
            // A node in the open run has no rank until the run is processed, so the run is checked
            // too. A repeat of a node already in the run closes the run.
            var newActivity = !state.Ranks.ContainsKey(activity) &&
                              (run is null || !run.Nodes.Contains(activity));

            if (newActivity)
            {
                run ??= new(StartsWithNode: true);
                run.Nodes.Add(activity);
                run.LastWasNode = true;
            }
            else if (run is not null)
            {
                ProcessRun(run, state);
                run = null;
            }

            // У последней вершины нет исходящего перехода.
            if (position == activities.Count - 1)
            {
                break;
            }

            var source = activities[position];
            var target = activities[position + 1];

            // Self-loops are never recorded as edges and leave the open run as it is.
            if (source == target)
            {
                continue;
            }

            var edge = (source, target);

            var unseenEdge = !state.SeenEdges.Contains(edge);

            // An unseen edge back into the open run would fold the chain onto itself. The run is
            // placed first, so the target has a rank and the edge starts a new edge-led run.
            if (unseenEdge && run is not null && run.Nodes.Contains(target))
            {
                ProcessRun(run, state);
                run = null;
            }

            if (unseenEdge)
            {
                run ??= new(StartsWithNode: false);
                run.Edges.Add(edge);
                run.LastWasNode = false;
            }
            else if (run is not null)
            {
                ProcessRun(run, state);
                run = null;
            }
        }

        // A run still open here ended on the last node, so it is placed as ending with a node.
        if (run is not null)
        {
            ProcessRun(run, state);
        }
    }

    #endregion

    #region methods calculate

    /// <summary>
    /// The kind of run follows from what it starts and ends with. Placement must come before
    /// CommitRun, or the component checks below would already see the new edges as joined.
    /// </summary>
    private static void ProcessRun(NewRun run, RankingState state)
    {
        var lastWasNode = run.LastWasNode;

        if (run.StartsWithNode && lastWasNode)
        {
            PlaceFloatingChain(run, state);
        }
        else if (run.StartsWithNode)
        {
            PlaceChainAboveAnchor(run, state);
        }
        else if (lastWasNode)
        {
            PlaceChainBelowAnchor(run, state);
        }
        else if (run.Nodes.Count == 0)
        {
            ProcessSingleEdge(run, state);
        }
        else
        {
            PlaceChainBetweenAnchors(run, state);
        }

        state.CommitRun(run);
    }

    private static void PlaceFloatingChain(NewRun run, RankingState state)
    {
        // With no ranks yet, the first chain starts at 0.
        var baseRank = state.Ranks.Count == 0 ? 0 : state.Ranks.Values.Min();

        // A new floating chain starts at the topmost known rank, in the order
        // in which it appears.
        for (var index = 0; index < run.Nodes.Count; index++)
        {
            state.Ranks[run.Nodes[index]] = baseRank + index;
        }
    }

    private static void PlaceChainAboveAnchor(NewRun run, RankingState state)
    {
        var anchor = run.Edges[^1].Target;
        // Example: anchor at 5 and three nodes give ranks 2, 3 and 4; negative ranks are allowed
        // until normalization.
        var anchorRank = state.Ranks[anchor];

        // A continuation stops at the already-placed target. The chain and that
        // edge together are therefore one path into the anchor.
        for (var index = 0; index < run.Nodes.Count; index++)
        {
            state.Ranks[run.Nodes[index]] = anchorRank - run.Nodes.Count + index;
        }
    }

    private static void PlaceChainBelowAnchor(NewRun run, RankingState state)
    {
        var anchor = run.Edges[0].Source;
        // Example: anchor at 5 and two nodes give ranks 6 and 7.
        var anchorRank = state.Ranks[anchor];

        // The opposite case starts at an old node and continues below it.
        for (var index = 0; index < run.Nodes.Count; index++)
        {
            state.Ranks[run.Nodes[index]] = anchorRank + index + 1;
        }
    }

    private static void ProcessSingleEdge(NewRun run, RankingState state)
    {
        var (source, target) = run.Edges[0];
        // The sequence simply connects two already known vertices.
        var sourceRank = state.Ranks[source];
        var targetRank = state.Ranks[target];

        // An upward edge between separate components pulls the target's whole component to one
        // rank below the source. An upward edge inside one component stays as a back edge, and
        // downward edges need no change.
        if (sourceRank > targetRank && !state.SameComponent(source, target))
        {
            state.MergeComponents(source, target, 1);
        }
        else if (sourceRank == targetRank)
        {
            // A flat arc cannot stay on one rank. Push everything downstream
            // of its target beneath the source instead.
            state.ShiftNodes(source, target, 1);
        }
    }

    private static void PlaceChainBetweenAnchors(NewRun run, RankingState state)
    {
        var anchor = run.Edges[0].Source;
        var target = run.Edges[^1].Target;
        // Number of new nodes between the two old ends; the target needs a gap of distance + 1
        // below the anchor.
        var distance = run.Nodes.Count;

        if (anchor == target)
        {
            // The source and target are the same old vertex. Place the chain
            // below it.
            PlaceChainBelowAnchor(run, state);
            return;
        }

        if (!state.SameComponent(anchor, target))
        {
            // Anchor the chain first, then move the entire topology downstream.
            PlaceChainBelowAnchor(run, state);
            // The target lands at anchor + distance + 1, right under the chain's last node; this
            // shift can also be upward.
            state.MergeComponents(anchor, target, distance + 1);
            return;
        }

        var anchorRank = state.Ranks[anchor];
        var targetRank = state.Ranks[target];

        if (anchorRank <= targetRank)
        {
            // Place the chain below the anchor; the target must end up below
            // the chain's last node.
            PlaceChainBelowAnchor(run, state);
            var chainBottom = anchorRank + distance;

            if (targetRank <= chainBottom)
            {
                // The chain overlaps the target topology; push only that overlap.
                state.ShiftNodes(anchor, target, chainBottom - targetRank + 1);
            }

            return;
        }

        // The target lies above the anchor. Make room between them by moving
        // the anchor and its close downstream nodes down.
        var lift = distance + 1 - (anchorRank - targetRank);

        // Example: target 1, anchor 3, three nodes: lift = 3 + 1 - 2 = 2, so the anchor moves to
        // 5. A lift of zero or less means the gap is already wide enough.
        if (lift > 0)
        {
            state.ShiftNodes(target, anchor, lift);
            // The anchor is the start of the shift and always moves, so its rank is read again.
            anchorRank = state.Ranks[anchor];
        }

        // Intermediate nodes climb from the anchor towards the target.
        for (var index = 0; index < distance; index++)
        {
            // Node 0 follows the anchor, so the chain rises from just above the anchor towards the
            // target.
            state.Ranks[run.Nodes[index]] = anchorRank - 1 - index;
        }
    }

    #endregion

    #region classes

    /// <summary>Фрагмент, который нужно вставить в единый ярусный граф.</summary>
    /// <param name="StartsWithNode">
    /// Фрагмент начинается с новой вершины, а не с нового перехода.
    /// </param>
    private sealed record NewRun(bool StartsWithNode)
    {
        /// <summary>Новые вершины в порядке следования.</summary>
        public List<string> Nodes { get; } = [];

        /// <summary>Новые переходы в порядке следования.</summary>
        public List<(string Source, string Target)> Edges { get; } = [];

        /// <summary>Указывает, что последней во фрагмент добавлена вершина.</summary>
        public bool LastWasNode { get; set; }
    }

    /// <summary>Mutable build state; disjoint-set tracks topology components.</summary>
    private sealed class RankingState
    {
        /// <summary>
        /// Activity names are compared exactly, with no culture or case folding.
        /// </summary>
        public Dictionary<string, int> Ranks { get; } =
            new(StringComparer.Ordinal);

        public HashSet<(string Source, string Target)> SeenEdges { get; } = [];
        public List<NodeSequence> Sequences { get; } = [];

        // Undirected graph for relationship checks and shifts.
        private readonly Dictionary<string, HashSet<string>> _adjacency =
            new(StringComparer.Ordinal);

        // Union-find over topology components.
        private readonly Dictionary<string, string> _parent =
            new(StringComparer.Ordinal);

        private readonly Dictionary<string, List<string>> _members =
            new(StringComparer.Ordinal);

        public RankingState()
        {
        }

        public void CommitRun(NewRun run)
        {
            // Вершины без собственных переходов получают одиночные компоненты.
            foreach (var node in run.Nodes)
            {
                // Sets must exist before the edge unions below look up both ends.
                MakeSet(node);
            }

            // Последовательность записывается, только если фрагмент добавил вершины.
            if (run.Nodes.Count > 0)
            {
                // Sequence ids run from 0 in commit order; the lists are copied into the sequence.
                Sequences.Add(new(Sequences.Count, [.. run.Nodes], [.. run.Edges]));
            }

            foreach (var (source, target) in run.Edges)
            {
                SeenEdges.Add((source, target));
                AddAdjacency(source, target);
                Union(source, target);
            }

            // Keeps all nodes of one run in one component whether or not edges join them.
            for (var index = 1; index < run.Nodes.Count; index++)
            {
                Union(run.Nodes[0], run.Nodes[index]);
            }
        }

        public bool SameComponent(string first, string second) =>
            Find(first) == Find(second);

        public void MergeComponents(string source, string target, int offset)
        {
            // Example: source 4, target 1, offset 1 give shift 4, so the target lands at 5.
            var shift = Ranks[source] - Ranks[target] + offset;

            // Every node in the topology component moves down by the same
            // amount, including those not reachable through the new edge.
            foreach (var node in _members[Find(target)])
            {
                Ranks[node] += shift;
            }

            Union(source, target);
        }

        /// <summary>
        /// Moves start, and every node reached from it over undirected edges that lies below its
        /// predecessor by at most distance, down by distance. The anchor is never moved or crossed.
        /// Nodes further below already leave enough room, so the push stops there.
        /// </summary>
        public void ShiftNodes(string anchor, string start, int distance)
        {
            var now = new HashSet<string>(StringComparer.Ordinal) { anchor };
            var downstream = new HashSet<string>(StringComparer.Ordinal) { start };
            var queue = new Queue<string>();
            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                var currentRank = Ranks[current];

                if (!_adjacency.TryGetValue(current, out var neighbours))
                {
                    continue;
                }

                foreach (var neighbour in neighbours)
                {
                    if (now.Contains(neighbour) || downstream.Contains(neighbour))
                    {
                        continue;
                    }

                    var neighbourRank = Ranks[neighbour];

                    // Only move nodes below the current one that are closer
                    // than the requested distance.
                    if (neighbourRank > currentRank &&
                        neighbourRank <= currentRank + distance)
                    {
                        downstream.Add(neighbour);
                        queue.Enqueue(neighbour);
                    }
                }
            }

            foreach (var node in downstream)
            {
                Ranks[node] += distance;
            }
        }

        public void NormalizeRanks()
        {
            if (Ranks.Count == 0)
            {
                return;
            }

            var minimum = Ranks.Values.Min();

            if (minimum == 0)
            {
                return;
            }

            // All deltas above are relative, so normalization cannot invalidate
            // the rank equation of any node or edge.
            foreach (var key in Ranks.Keys.ToList())
            {
                Ranks[key] -= minimum;
            }
        }

        private void AddAdjacency(string source, string target)
        {
            if (!_adjacency.TryGetValue(source, out var sourceSet))
            {
                _adjacency[source] = sourceSet = new(StringComparer.Ordinal);
            }

            sourceSet.Add(target);

            if (!_adjacency.TryGetValue(target, out var targetSet))
            {
                _adjacency[target] = targetSet = new(StringComparer.Ordinal);
            }

            targetSet.Add(source);
        }

        private void MakeSet(string node)
        {
            if (_parent.ContainsKey(node))
            {
                return;
            }

            _parent[node] = node;
            _members[node] = [node];
        }

        private string Find(string node)
        {
            var root = node;

            while (_parent[root] != root)
            {
                root = _parent[root];
            }

            // Path compression keeps repeated component checks cheap.
            while (_parent[node] != root)
            {
                var next = _parent[node];
                _parent[node] = root;
                node = next;
            }

            return root;
        }

        private void Union(string first, string second)
        {
            var firstRoot = Find(first);
            var secondRoot = Find(second);

            if (firstRoot == secondRoot)
            {
                return;
            }

            // The smaller set is always hung under the larger, so member lists are copied as
            // little as possible.
            if (_members[firstRoot].Count < _members[secondRoot].Count)
            {
                (firstRoot, secondRoot) = (secondRoot, firstRoot);
            }

            _parent[secondRoot] = firstRoot;
            _members[firstRoot].AddRange(_members[secondRoot]);
            _members.Remove(secondRoot);
        }
    }
    #endregion
}

/*
 * Enumerates the cycles of a directly-follows graph. Self-loop edges are read straight from the
 * edge list. Every other elementary cycle comes from a Johnson-style search over an
 * integer-indexed copy of the graph. NodeIndexer gives each activity an index in ordinal name
 * order and drops self-loop edges. JohnsonEnumerator walks that structure with its own blocked
 * set, blocked map and stack, which are reset for each start vertex. Both phases share one budget
 * of MaxCycles results, and TruncateAndSort sets the final order and renumbers the Ids so they run
 * 1..n in returned order.
 */
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Detects all simple cycles in the Directly-Follows graph plus self-loops.
/// Uses Johnson's algorithm for the cycle search and a direct scan for self-loops.
/// Performance ceiling: stops after <c>MaxCycles</c> to avoid exponential blowup on dense graphs.
/// </summary>
public static class CycleDetector
{
    /// <summary>
    /// Maximum number of cycles to enumerate per graph.
    /// </summary>
    public const int MaxCycles = 10_000;

    /// <summary>
    /// Returns an empty list when the graph has no nodes or no edges. Otherwise self-loops are
    /// collected first, and the enumerator gets only the budget they left, so the combined count
    /// cannot exceed MaxCycles. The token is checked per edge here and per vertex and per call
    /// inside the enumerator, so cancellation ends in OperationCanceledException rather than a
    /// partial list.
    /// </summary>
    public static IReadOnlyList<Cycle> Detect(DirectlyFollowsGraph graph, CancellationToken ct = default)
    {
        if (graph.Nodes.Count == 0 || graph.Edges.Count == 0)
        {
            return [];
        }

        var indexer = NodeIndexer.Build(graph);
        var cycles = new List<Cycle>();
        var nextId = 1;

        // Self-loops first — Johnson's algorithm assumes no self-loops, so we collect them separately.
        foreach (var edge in graph.Edges)
        {
            ct.ThrowIfCancellationRequested();
            if (edge.Source != edge.Target)
            {
                continue;
            }

            // Coverage and extra duration are left at zero here. The Ids taken from nextId are
            // provisional because TruncateAndSort replaces them.
            cycles.Add(new Cycle(
                Id: nextId++,
                Kind: CycleKind.SelfLoop,
                NodeIds: [edge.Source],
                CaseCoveragePercent: 0,
                AvgExtraDuration: TimeSpan.Zero));

            if (cycles.Count >= MaxCycles)
            {
                return TruncateAndSort(cycles);
            }
        }

        // If self-loops had used the whole budget, the method would already have returned above,
        // so the budget passed here is at least 1.
        var enumerator = new JohnsonEnumerator(indexer, MaxCycles - cycles.Count, ct);
        foreach (var path in enumerator.Enumerate())
        {
            // A two-node path such as [A, B] is the cycle A→B→A and is classed as ShortLoop. A
            // path of three or more nodes, e.g. [A, B, C] for A→B→C→A, is a LongLoop. Paths never
            // have a single node because self-loop edges are left out of the index.
            var kind = path.Count == 2 ? CycleKind.ShortLoop : CycleKind.LongLoop;
            cycles.Add(new Cycle(
                Id: nextId++,
                Kind: kind,
                NodeIds: path,
                CaseCoveragePercent: 0,
                AvgExtraDuration: TimeSpan.Zero));

            if (cycles.Count >= MaxCycles)
            {
                break;
            }
        }

        return TruncateAndSort(cycles);
    }

    private static IReadOnlyList<Cycle> TruncateAndSort(List<Cycle> cycles)
    {
        // Sorts by coverage descending, then shorter cycles first, then the first node name
        // ordinally. For example, [B, C], [A, B, C] and [A, B] with equal coverage become [A, B]
        // with Id 1, [B, C] with Id 2 and [A, B, C] with Id 3. Take caps the list at MaxCycles
        // before the Ids are renumbered from 1.
        return [.. cycles
            .OrderByDescending(cycle => cycle.CaseCoveragePercent)
            .ThenBy(cycle => cycle.NodeIds.Count)
            .ThenBy(cycle => cycle.NodeIds[0], StringComparer.Ordinal)
            .Take(MaxCycles)
            .Select((cycle, index) => cycle with { Id = index + 1 })];
    }

    /// <summary>
    /// Maps activity name to a dense integer index used internally by Johnson's algorithm.
    /// </summary>
    private sealed class NodeIndexer
    {
        private readonly Dictionary<string, int> _nodeIndex;
        /// <summary>
        /// Successor lists indexed by node index. Each list is sorted by activity name, which fixes
        /// the order in which cycles are discovered.
        /// </summary>
        private readonly List<List<int>> _adjacency;

        public string[] NodesById { get; }

        public int NodeCount => NodesById.Length;

        private NodeIndexer(
            Dictionary<string, int> nodeIndex,
            List<List<int>> adjacency,
            string[] nodesById)
        {
            _nodeIndex = nodeIndex;
            _adjacency = adjacency;
            NodesById = nodesById;
        }

        public IReadOnlyList<int> Successors(int nodeId) => _adjacency[nodeId];

        /// <summary>
        /// Names are deduplicated and indexed in ordinal order, so index 0 is the ordinally
        /// smallest name. The enumerator relies on these indices to root each cycle at its smallest
        /// member. Edges whose source or target is not among the nodes are dropped.
        /// </summary>
        public static NodeIndexer Build(DirectlyFollowsGraph graph)
        {
            var distinctNames = graph.Nodes
                .Select(node => node.ActivityName)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToArray();

            var nodeIndex = distinctNames
                .Select((name, idx) => (name, idx))
                .ToDictionary(pair => pair.name, pair => pair.idx, StringComparer.Ordinal);

            var adjacency = new List<List<int>>(distinctNames.Length);
            for (var i = 0; i < distinctNames.Length; i++)
            {
                adjacency.Add([]);
            }

            foreach (var edge in graph.Edges)
            {
                if (edge.Source == edge.Target)
                {
                    continue; // self-loops handled separately
                }

                if (nodeIndex.TryGetValue(edge.Source, out var sourceIdx)
                    && nodeIndex.TryGetValue(edge.Target, out var targetIdx))
                {
                    adjacency[sourceIdx].Add(targetIdx);
                }
            }

            foreach (var bucket in adjacency)
            {
                // Indices were assigned in ordinal name order, so sorting by name gives the same
                // order as sorting by index. Either way, output stays deterministic whatever order
                // the edges arrive in.
                bucket.Sort((leftIdx, rightIdx) => string.CompareOrdinal(distinctNames[leftIdx], distinctNames[rightIdx]));
            }

            return new NodeIndexer(nodeIndex, adjacency, distinctNames);
        }
    }

    /// <summary>
    /// Johnson's algorithm (1975) for enumerating all elementary cycles in a directed graph.
    /// Complexity: O((V + E) · (C + 1)) where C is the number of cycles — much better than
    /// naïve DFS-with-recursion-stack.
    /// </summary>
    private sealed class JohnsonEnumerator(NodeIndexer indexer, int remainingBudget, CancellationToken ct)
    {
        /// <summary>
        /// Vertices on the current stack, or ones found unable to lead back to the root. A blocked
        /// vertex is not entered again until Unblock clears it.
        /// </summary>
        private readonly HashSet<int> _blocked = [];
        /// <summary>
        /// For each vertex w, the vertices that were left blocked because of w. When w is
        /// unblocked, they are unblocked too.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> _blockedMap = [];
        private readonly Stack<int> _stack = [];
        private readonly List<IReadOnlyList<string>> _result = [];

        /// <summary>
        /// Index of the current root. Only vertices with an index at or above it are explored.
        /// </summary>
        private int _startVertex;

        /// <summary>
        /// Each vertex in index order acts once as root, with blocked state cleared between roots.
        /// The loop stops once the collected paths reach the budget. Example with A=0, B=1, C=2 and
        /// edges A→B, B→A, B→C, C→A: root A yields [A, B] and then [A, B, C]. Root B finds nothing,
        /// because both routes back lead through A, which is below the root.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<string>> Enumerate()
        {
            if (remainingBudget <= 0)
            {
                return _result;
            }

            for (var startIdx = 0; startIdx < indexer.NodeCount; startIdx++)
            {
                ct.ThrowIfCancellationRequested();
                _startVertex = startIdx;
                _blocked.Clear();
                _blockedMap.Clear();
                _stack.Clear();

                Circuit(startIdx);

                if (_result.Count >= remainingBudget)
                {
                    break;
                }
            }

            return _result;
        }

        /// <summary>
        /// Depth-first step: pushes and blocks the vertex, closes a cycle whenever a successor is
        /// the root, and recurses into unblocked successors. It returns true if any cycle passed
        /// through this vertex, and then the vertex is unblocked for later paths. Otherwise it
        /// stays blocked and is recorded under each eligible successor in the blocked map.
        /// </summary>
        private bool Circuit(int nodeIdx)
        {
            ct.ThrowIfCancellationRequested();

            var foundCycle = false;
            _stack.Push(nodeIdx);
            _blocked.Add(nodeIdx);

            foreach (var nextIdx in indexer.Successors(nodeIdx))
            {
                // Skip successors that are smaller than the start vertex — their cycles were already enumerated from an earlier start vertex.
                if (nextIdx < _startVertex)
                {
                    continue;
                }

                if (nextIdx == _startVertex)
                {
                    // closed a simple cycle
                    var path = _stack
                        .Reverse() // Reverse to get the path from start to end.
                        .Select(idx => indexer.NodesById[idx])
                        .ToArray();

                    _result.Add(path);
                    foundCycle = true;

                    // Returning as soon as the budget is reached ends the whole search, because
                    // every caller up the recursion checks the same count and returns too.
                    if (_result.Count >= remainingBudget)
                    {
                        return true;
                    }
                }
                else if (!_blocked.Contains(nextIdx))
                {
                    if (Circuit(nextIdx))
                    {
                        foundCycle = true;
                        if (_result.Count >= remainingBudget)
                        {
                            return true;
                        }
                    }
                }
            }

            if (foundCycle)
            {
                Unblock(nodeIdx);
            }
            else
            {
                foreach (var nextIdx in indexer.Successors(nodeIdx))
                {
                    if (nextIdx < _startVertex)
                    {
                        continue;
                    }

                    if (!_blockedMap.TryGetValue(nextIdx, out var set))
                    {
                        set = [];
                        _blockedMap[nextIdx] = set;
                    }

                    set.Add(nodeIdx);
                }
            }

            _stack.Pop();
            return foundCycle;
        }

        /// <summary>
        /// The map entry is removed before recursing, so each dependent list is handled at most
        /// once. Only dependents that are still blocked are visited, which bounds the recursion.
        /// </summary>
        private void Unblock(int nodeIdx)
        {
            _blocked.Remove(nodeIdx);
            if (!_blockedMap.TryGetValue(nodeIdx, out var dependents))
            {
                return;
            }

            _blockedMap.Remove(nodeIdx);
            foreach (var dependent in dependents)
            {
                if (_blocked.Contains(dependent))
                {
                    Unblock(dependent);
                }
            }
        }
    }
}

/*
 * Operations are grouped into communities by Louvain modularity maximisation. Of folds edges into
 * undirected pairs and builds index-based adjacency lists. It then alternates MoveNodes local
 * passes with contracting each group into one node, until a pass merges nothing, and numbers the
 * final groups by their smallest member under CompareOperations. Themes first collapses the
 * operations of each known process into one node, sums the edge weights between nodes, runs Of,
 * and renumbers the themes in operation order.
 */
using WelveLia.TaskMining.Engine.Common;

namespace WelveLia.TaskMining.Engine.Processes;

/// <summary>
/// Operation clustering for the process discovery: Louvain communities over
/// the observed operation flow. The grouping is the machine's own.
/// </summary>
public static class ModularityGroups
{
    /// <summary>
    /// Gains within this margin count as a tie, and a tie keeps the node in its current group.
    /// </summary>
    private const double GainTolerance = 1e-12;

    /// <summary>
    /// A modularity-maximising operation → group id. Louvain local moves over
    /// the undirected weighted graph, then community aggregation until no
    /// move improves the objective; it terminates with a local maximum. Ties
    /// break by group (lowest id wins); node iteration is key-sorted, the
    /// sums compensated.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Of(
        IReadOnlyList<(string A, string B, double Weight)> edges,
        double resolution,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var weights = new Dictionary<(string, string), double>();
        var pairs = new List<(string, string)>();
        foreach (var (a, b, weight) in edges)
        {
            // Self-loops and non-positive weights are dropped; ordinal ordering folds both
            // directions into one key, so ("y","x",2) and ("x","y",1) become ("x","y") with weight
            // 3.
            if (a == b || weight <= 0d)
                continue;
            var pair = string.CompareOrdinal(a, b) <= 0 ? (a, b) : (b, a);
            if (weights.TryGetValue(pair, out var current))
                weights[pair] = current + weight;
            else
            {
                weights.Add(pair, weight);
                // pairs keeps first-seen order, so adjacency entries are inserted in input order.
                pairs.Add(pair);
            }
        }

        // When every edge is filtered out the result is empty; operations appearing only in
        // dropped edges never get a group.
        if (pairs.Count == 0)
            return new Dictionary<string, int>(StringComparer.Ordinal);

        // Node indices follow the ordinal order of the operation names.
        var operations = pairs.SelectMany(pair => new[] { pair.Item1, pair.Item2 })
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        var indexOf = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int position = 0; position < operations.Count; position++)
            indexOf.Add(operations[position], position);
        // nodeGroups[i] lists the original operations merged into node i; at the start each list
        // is a singleton.
        var nodeGroups = operations.Select(operation => new List<string> { operation }).ToList();
        var groupAdjacency = operations.Select(_ => new Adjacency()).ToList();
        foreach (var pair in pairs)
        {
            var weight = weights[pair];
            // Each edge is stored at both endpoints, so a node's degree is its incident weight and
            // the degrees sum to twice the total edge weight.
            groupAdjacency[indexOf[pair.Item1]].Add(indexOf[pair.Item2], weight);
            groupAdjacency[indexOf[pair.Item2]].Add(indexOf[pair.Item1], weight);
        }

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var groupOfNode = MoveNodes(groupAdjacency, resolution, cancellationToken);
            var levelGroups = groupOfNode.Distinct().OrderBy(identity => identity).ToList();
            // When a pass merges no two nodes, contraction would not shrink the graph, so the
            // level is final.
            if (levelGroups.Count == groupAdjacency.Count)
                break;
            // Surviving group ids are renumbered densely in ascending order: groups {0,3,5} become
            // slots 0,1,2.
            var slotOf = new Dictionary<int, int>();
            for (int slot = 0; slot < levelGroups.Count; slot++)
                slotOf.Add(levelGroups[slot], slot);
            var contractedNodes = levelGroups.Select(_ => new List<string>()).ToList();
            var contractedAdjacency = levelGroups.Select(_ => new Adjacency()).ToList();
            for (int node = 0; node < groupOfNode.Length; node++)
            {
                var slot = slotOf[groupOfNode[node]];
                contractedNodes[slot].AddRange(nodeGroups[node]);
                foreach (var (neighbour, weight) in groupAdjacency[node].Entries)
                    contractedAdjacency[slot].Add(slotOf[groupOfNode[neighbour]], weight);
            }

            nodeGroups = contractedNodes;
            groupAdjacency = contractedAdjacency;
        }

        // Members are sorted by CompareOperations, then groups are ordered by their first member:
        // {"12","7"} and {"3"} become ["3"] with id 0 and ["7","12"] with id 1.
        var orderedGroups = nodeGroups.Select(members => members.Order(Comparer<string>.Create(CompareOperations)).ToList())
            .OrderBy(members => members[0], Comparer<string>.Create(CompareOperations)).ToList();
        var grouping = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int id = 0; id < orderedGroups.Count; id++)
        {
            foreach (var operation in orderedGroups[id])
                grouping[operation] = id;
        }

        return grouping;
    }

    /// <summary>
    /// Theme clustering: Louvain over the operation relation, every operation
    /// of a known process collapsed into one process node, adjacencies
    /// between nodes weighted by their observations; operations outside the
    /// resulting grouping get no theme. Theme ids are renumbered in operation
    /// order.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Themes(
        IReadOnlyList<(string First, string Second, double Weight)> edges,
        IReadOnlyDictionary<string, int> processOf,
        double resolution,
        CancellationToken cancellationToken)
    {
        // Operations with a process id map to a shared "process:" node; all other operations stay
        // as their own node.
        string NodeOf(string operation) =>
            processOf.TryGetValue(operation, out var processId) ? "process:" + TextualOrder.Text(processId) : operation;

        var pairWeights = new Dictionary<(string, string), double>();
        foreach (var (first, second, weight) in edges)
        {
            var nodes = (NodeOf(first), NodeOf(second));
            // Edges inside one process collapse to a self-pair and are skipped.
            if (nodes.Item1 == nodes.Item2)
                continue;
            var pair = string.CompareOrdinal(nodes.Item1, nodes.Item2) <= 0 ? (nodes.Item1, nodes.Item2) : (nodes.Item2, nodes.Item1);
            // Weights of both directions add up; a sum that ends at zero or below is dropped later
            // by Of.
            pairWeights[pair] = pairWeights.GetValueOrDefault(pair) + weight;
        }

        // Pairs are passed in ordinal order, so the adjacency order does not depend on dictionary
        // enumeration.
        var themeOfNode = Of(
            pairWeights.OrderBy(pair => pair.Key.Item1, StringComparer.Ordinal)
                .ThenBy(pair => pair.Key.Item2, StringComparer.Ordinal)
                .Select(pair => (pair.Key.Item1, pair.Key.Item2, pair.Value)).ToList(),
            resolution,
            cancellationToken);

        var operationOrder = Comparer<string>.Create(CompareOperations);
        // The candidates are every edge endpoint plus every process member, ordered by
        // CompareOperations.
        var nodesOrdered = edges.SelectMany(edge => new[] { edge.First, edge.Second })
            .Concat(processOf.Keys).Distinct(StringComparer.Ordinal).Order(operationOrder).ToList();
        var withTheme = new List<(string Operation, int Theme)>();
        foreach (var operation in nodesOrdered)
        {
            // A node with no positive-weight edge is absent from themeOfNode, so its operations
            // get no theme; all operations of one process share that process node's theme.
            if (themeOfNode.TryGetValue(NodeOf(operation), out var theme))
                withTheme.Add((operation, theme));
        }

        // Themes are renumbered by first appearance in operation order: if the first operation has
        // theme 4, that theme becomes 0.
        var canonical = new Dictionary<int, int>();
        foreach (var (_, theme) in withTheme)
            canonical.TryAdd(theme, canonical.Count);
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (operation, theme) in withTheme)
            result[operation] = canonical[theme];
        return result;
    }

    /// <summary>
    /// Digit-only names order by numeric value; ties and non-digit names fall back to ordinal
    /// order.
    /// </summary>
    internal static int CompareOperations(string left, string right)
    {
        var numeric = CompareDecimal(NumericKey(left), NumericKey(right));
        return numeric != 0 ? numeric : string.CompareOrdinal(left, right);
    }

    /// <summary>
    /// Leading zeros are trimmed ("000" gives "0"), so "007" and "7" tie and fall back to ordinal
    /// order. Non-digit names get a 13-digit key, so they sort after shorter digit-only names.
    /// </summary>
    private static string NumericKey(string operation) =>
        operation.Length > 0 && operation.All(char.IsAsciiDigit) ? operation.TrimStart('0') is { Length: > 0 } trimmed ? trimmed : "0" : "1000000000000";

    /// <summary>
    /// Equal-length digit strings compare ordinally; otherwise the shorter one is smaller, so "9"
    /// sorts before "10".
    /// </summary>
    private static int CompareDecimal(string left, string right) =>
        left.Length == right.Length ? string.CompareOrdinal(left, right) : left.Length.CompareTo(right.Length);

    /// <summary>Louvain local-move phase; the group of each node, which the next aggregation renames.</summary>
    private static int[] MoveNodes(IReadOnlyList<Adjacency> adjacency, double resolution, CancellationToken cancellationToken)
    {
        // Degrees include the self-loop weight that contraction creates.
        var degree = adjacency.Select(neighbours =>
            CompensatedSum.Of(neighbours.Entries.Select(entry => entry.Weight))).ToArray();
        // total is twice the edge weight; it is positive because Of only calls this with
        // positive-weight edges.
        var total = CompensatedSum.Of(degree);
        // Group ids start as node indices, so communityDegree can be indexed by group id.
        var groupOf = Enumerable.Range(0, adjacency.Count).ToArray();
        var communityDegree = (double[])degree.Clone();
        var improved = true;
        while (improved)
        {
            cancellationToken.ThrowIfCancellationRequested();
            improved = false;
            for (int node = 0; node < adjacency.Count; node++)
            {
                var currentGroup = groupOf[node];
                // The node is taken out of its group first, so staying is scored like re-entering
                // that group.
                communityDegree[currentGroup] -= degree[node];
                var weightTo = new Dictionary<int, double>();
                foreach (var (neighbour, weight) in adjacency[node].Entries)
                {
                    if (neighbour == node)
                        continue;
                    weightTo[groupOf[neighbour]] = weightTo.GetValueOrDefault(groupOf[neighbour]) + weight;
                }

                // The staying group competes too — a move must strictly beat
                // the gain of staying — so equal input order always yields the
                // identical partition.
                var bestGroup = currentGroup;
                // The gain is the weight to the group minus resolution × group degree × node
                // degree ÷ total. With weight 3, group degree 4, node degree 2, total 20 and
                // resolution 1, it is 3 − 0.4 = 2.6.
                var bestGain = weightTo.GetValueOrDefault(currentGroup) - resolution * communityDegree[currentGroup] * degree[node] / total;
                // Groups are tried in ascending id and only a strictly larger gain replaces the
                // best, so equal gains go to the lowest id.
                foreach (var group in weightTo.Keys.Order())
                {
                    var gain = weightTo[group] - resolution * communityDegree[group] * degree[node] / total;
                    if (gain > bestGain + GainTolerance)
                    {
                        bestGroup = group;
                        bestGain = gain;
                    }
                }

                communityDegree[bestGroup] += degree[node];
                if (bestGroup != currentGroup)
                {
                    groupOf[node] = bestGroup;
                    // Passes repeat until a full sweep moves no node.
                    improved = true;
                }
            }
        }

        return groupOf;
    }

    /// <summary>
    /// Keeps one entry per neighbour: slotOf locates an existing entry so repeated Adds sum their
    /// weights, and entries keep first-insertion order.
    /// </summary>
    private sealed class Adjacency
    {
        private readonly Dictionary<int, int> slotOf = new();
        private readonly List<(int Neighbour, double Weight)> entries = new();

        public IReadOnlyList<(int Neighbour, double Weight)> Entries => entries;

        public void Add(int neighbour, double weight)
        {
            if (slotOf.TryGetValue(neighbour, out var slot))
                entries[slot] = (neighbour, entries[slot].Weight + weight);
            else
            {
                slotOf.Add(neighbour, entries.Count);
                entries.Add((neighbour, weight));
            }
        }
    }
}

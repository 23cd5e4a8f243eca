using System;
using System.Collections.Generic;
using System.Linq;
using WelveLia.TaskMining.Engine.Alphabet.Splitting;

namespace WelveLia.TaskMining.Engine.Processes;

/// <summary>
/// Groups operations that occur together across traces into numbered communities. The
/// co-occurrence graph from <see cref="NeighbourGraph.Edges"/> is split into connected
/// components; a component of two is kept when its pair is similar enough, and a larger
/// one is split by average linkage. Groups of a single operation are dropped.
/// </summary>
public static class OperationCommunities
{
    /// <param name="link">The similarity a pair of two must reach to form a community, and the level (as one minus it) at which the average-linkage tree of a larger component is cut.</param>
    public static IReadOnlyDictionary<string, int> Of(NeighbourDays days, int dayCount, int minOperationDays, int minNeighbourDays, double minLogLift, double link, System.Threading.CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Canonical order, so the final label numbering does not depend on the order
        // in which the log listed its operations.
        var members = days.DaysOf.Where(pair => pair.Value.Count >= minOperationDays).Select(pair => pair.Key).Order(StringComparer.Ordinal).ToList();
        var label = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var index = 0; index < members.Count; index++)
            label.Add(members[index], index);
        var edges = NeighbourGraph.Edges(days, dayCount, minOperationDays, minNeighbourDays, minLogLift);
        // No edge passes the filters, so no operation gets a community.
        if (edges.Count == 0)
            return new Dictionary<string, int>();

        // Every edge's weight, plus the adjacency the component search walks
        var weightBetween = new Dictionary<(int First, int Second), double>();
        // Operations without an edge become single-node components and are skipped below.
        var neighbourOf = members.Select(_ => new List<int>()).ToArray();
        foreach (var edge in edges)
        {
            // This lookup cannot miss, because Edges applies the same minOperationDays filter that
            // built members.
            var firstIndex = label[edge.First];
            var secondIndex = label[edge.Second];
            // Keyed with the smaller index first, which is the form Weight looks up.
            weightBetween[(System.Math.Min(firstIndex, secondIndex), System.Math.Max(firstIndex, secondIndex))] = edge.Weight;
            neighbourOf[firstIndex].Add(secondIndex);
            neighbourOf[secondIndex].Add(firstIndex);
        }

        var groups = new List<List<string>>();
        foreach (var component in Components(neighbourOf))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (component.Count < 2)
                continue;
            if (component.Count == 2)
            {
                // A pair needs no tree, so its own similarity is tested against link.
                if (Weight(weightBetween, component[0], component[1]) >= link)
                    groups.Add([members[component[0]], members[component[1]]]);
                continue;
            }

            // Larger components are split by average linkage on one minus the
            // similarity; clusters of a single operation are dropped.
            groups.AddRange(CutComponent(component, weightBetween, members, link, cancellationToken));
        }

        var labelOf = new Dictionary<string, int>(StringComparer.Ordinal);
        // Communities are numbered by their ordinal-smallest member. Components are disjoint and
        // clusters split them, so each operation gets exactly one number.
        var ordered = groups.OrderBy(group => group.Min(StringComparer.Ordinal), StringComparer.Ordinal).ToList();
        for (var number = 0; number < ordered.Count; number++)
            foreach (var name in ordered[number])
                labelOf[name] = number;
        return labelOf;
    }

    /// <summary>
    /// Builds an average-linkage tree over a component, with one minus the similarity as the
    /// distance (pairs without an edge are at distance one), cuts it at one minus
    /// <paramref name="link"/>, and returns the clusters of at least two operations in the
    /// order their first member appears.
    /// </summary>
    private static IEnumerable<List<string>> CutComponent(List<int> component, Dictionary<(int First, int Second), double> weightBetween, IReadOnlyList<string> members, double link, System.Threading.CancellationToken cancellationToken)
    {
        var count = component.Count;
        // Condensed upper triangle: count 4 gives 6 entries, in the order (0,1), (0,2), (0,3),
        // (1,2), (1,3), (2,3). The size is computed in long so a large count does not overflow
        // int.
        var distances = new double[(long)count * (count - 1) / 2];
        var index = 0L;
        for (var first = 0; first < count; first++)
            for (var second = first + 1; second < count; second++)
                distances[index++] = 1 - Weight(weightBetween, component[first], component[second]);

        var tree = AverageLinkage.BuildFromDistances(distances, count, cancellationToken);
        // Example: link 0.6 cuts the tree at distance 0.4.
        var labels = AverageLinkage.FlatClusters(tree, 1 - link);
        var byLabel = new Dictionary<int, List<string>>();
        var order = new List<int>();
        // Leaves follow the sorted component, so groups come out ordered by their first member.
        for (var leaf = 0; leaf < count; leaf++)
        {
            if (!byLabel.TryGetValue(labels[leaf], out var group))
            {
                group = [];
                byLabel.Add(labels[leaf], group);
                order.Add(labels[leaf]);
            }
            group.Add(members[component[leaf]]);
        }

        return order.Select(label => byLabel[label]).Where(group => group.Count >= 2);
    }

    private static double Weight(Dictionary<(int First, int Second), double> weightBetween, int first, int second)
        => weightBetween.GetValueOrDefault((Math.Min(first, second), Math.Max(first, second)));

    private static IEnumerable<List<int>> Components(IReadOnlyList<List<int>> neighbours)
    {
        var visited = new bool[neighbours.Count];
        // An explicit stack keeps deep components from exhausting the call stack.
        var pending = new Stack<int>();
        for (var start = 0; start < neighbours.Count; start++)
        {
            if (visited[start])
                continue;
            var component = new List<int>();
            // Marked when pushed, so each node enters the stack only once.
            visited[start] = true;
            pending.Push(start);
            while (pending.Count > 0)
            {
                var node = pending.Pop();
                component.Add(node);
                foreach (var next in neighbours[node])
                    if (!visited[next])
                    {
                        visited[next] = true;
                        pending.Push(next);
                    }
            }
            // Sorting puts the smallest index first, so leaf order follows ordinal name order.
            component.Sort();
            yield return component;
        }
    }
}

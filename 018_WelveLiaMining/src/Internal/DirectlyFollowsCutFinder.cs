/*
 * Tries to split the activities of a directly-follows graph into parts joined by one process tree
 * operator. It tests exclusive choice, sequence, parallel and loop in that order and returns the
 * first cut found, or null. Each test groups activity indices with union-find over a pairwise
 * relation, then checks the operator's own conditions on the groups. It then gives every part a
 * set of entry (start) and exit (end) activities, and EnsureBoundaries fills any set left empty
 * from the part's internal edges. A graph with fewer than two activities yields no cut.
 */
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Internal;

internal static class DirectlyFollowsCutFinder
{
    public static ProcessTreeCut? Find(ActivityReachability graph)
    {
        if (graph.Count < 2)
        {
            return null;
        }

        // The order decides which operator wins when more than one would apply.
        return FindExclusiveChoice(graph)
            ?? FindSequence(graph)
            ?? FindParallel(graph)
            ?? FindLoop(graph);
    }

    private static ProcessTreeCut? FindExclusiveChoice(ActivityReachability graph)
    {
        // Activities linked by an edge in either direction share a component, so each component
        // that results has no edges to the others and becomes one choice branch.
        var components = ConnectedComponents(graph.Count, (left, right) =>
            graph.HasEdge(left, right) || graph.HasEdge(right, left));

        if (components.Count < 2)
        {
            return null;
        }

        var parts = components
            .Select(component => new ActivityPart(
                component,
                Intersect(component, graph.StartActivities),
                Intersect(component, graph.EndActivities)))
            .ToList();

        return new ProcessTreeCut(ProcessTreeOperator.ExclusiveChoice, EnsureBoundaries(parts, graph));
    }

    private static ProcessTreeCut? FindSequence(ActivityReachability graph)
    {
        var components = ConnectedComponents(graph.Count, (left, right) =>
        {
            bool leftReachesRight = graph.CanReach(left, right);
            bool rightReachesLeft = graph.CanReach(right, left);
            // Pairs that reach each other both ways, or neither way, are merged, so activities in
            // different components reach one another in one direction only. For example, A→B→C
            // with no back edges gives three components.
            return leftReachesRight && rightReachesLeft || (!leftReachesRight && !rightReachesLeft);
        });

        if (components.Count < 2)
        {
            return null;
        }

        // order[i] counts how many other components reach component i. With A→B→C this gives 0, 1
        // and 2, which is the sequence position.
        var order = new int[components.Count];
        for (int left = 0; left < components.Count; left++)
        {
            for (int right = 0; right < components.Count; right++)
            {
                if (left == right)
                {
                    continue;
                }

                bool leftReachesRight = PartReaches(graph, components[left], components[right]);
                bool rightReachesLeft = PartReaches(graph, components[right], components[left]);

                // Reachability in both directions or in neither direction between two components
                // means they cannot be placed one after the other.
                if (leftReachesRight == rightReachesLeft)
                {
                    return null;
                }

                if (rightReachesLeft)
                {
                    order[left]++;
                }
            }
        }

        // Equal counts mean two components would share a position, so there is no strict order.
        if (order.Distinct().Count() != components.Count)
        {
            return null;
        }

        var ordered = components
            .Select((activities, index) => (activities, order: order[index]))
            .OrderBy(item => item.order)
            .Select(item => item.activities)
            .ToList();

        var parts = new List<ActivityPart>(ordered.Count);
        for (int index = 0; index < ordered.Count; index++)
        {
            bool first = index == 0;
            bool last = index == ordered.Count - 1;

            // The first part is entered at the graph's start activities. Each later part is
            // entered at activities reached by direct edges from the part just before it, not from
            // earlier parts.
            var leftBoundary = first
                ? Intersect(ordered[index], graph.StartActivities)
                : TargetsOfEdgesFrom(graph, ordered[index - 1], ordered[index]);

            var rightBoundary = last
                ? Intersect(ordered[index], graph.EndActivities)
                : SourcesOfEdgesTo(graph, ordered[index], ordered[index + 1]);

            parts.Add(new ActivityPart(ordered[index], leftBoundary, rightBoundary));
        }

        return new ProcessTreeCut(ProcessTreeOperator.Sequence, EnsureBoundaries(parts, graph));
    }

    private static ProcessTreeCut? FindParallel(ActivityReachability graph)
    {
        // Pairs are merged unless edges run both ways between them, so any two activities in
        // different components have edges in both directions.
        var components = ConnectedComponents(graph.Count, (left, right) =>
            !graph.HasEdge(left, right) || !graph.HasEdge(right, left));

        if (components.Count < 2)
        {
            return null;
        }

        // In a parallel composition every branch is a region with its own start and
        // end.
        foreach (var component in components)
        {
            if (!component.Intersects(graph.StartActivities) || !component.Intersects(graph.EndActivities))
            {
                return null;
            }
        }

        var parts = components
            .Select(component => new ActivityPart(
                component,
                Intersect(component, graph.StartActivities),
                Intersect(component, graph.EndActivities)))
            .ToList();

        return new ProcessTreeCut(ProcessTreeOperator.Parallel, EnsureBoundaries(parts, graph));
    }

    private static ProcessTreeCut? FindLoop(ActivityReachability graph)
    {
        // A loop only makes sense if activities can start and end a trace,
        // otherwise "body" executions would have to be entered through a redo part.
        if (graph.StartActivities.IsEmpty() || graph.EndActivities.IsEmpty())
        {
            return null;
        }

        // Components are built only from body edges, so edges that leave an end activity or enter
        // a start activity do not join parts.
        var components = ConnectedComponents(graph.Count, (left, right) => IsBodyEdge(graph, left, right) || IsBodyEdge(graph, right, left));

        if (components.Count < 2)
        {
            return null;
        }

        var body = graph.NewRow();
        var redoParts = new List<BitRow>();

        // Every component touching a start or end activity is merged into a single body; the
        // remaining components become redo parts.
        foreach (var component in components)
        {
            if (component.Intersects(graph.StartActivities) || component.Intersects(graph.EndActivities))
            {
                body.UnionWith(component);
            }
            else
            {
                redoParts.Add(component);
            }
        }

        if (body.IsEmpty() || redoParts.Count == 0)
        {
            return null;
        }

        foreach (var redo in redoParts)
        {
            // One invalid redo part rejects the whole loop cut.
            if (!IsValidRedoPart(graph, body, redo))
            {
                return null;
            }
        }

        var parts = new List<ActivityPart>(redoParts.Count + 1)
        {
            new(body, Intersect(body, graph.StartActivities), Intersect(body, graph.EndActivities))
        };

        foreach (var redo in redoParts)
        {
            // A redo part is entered at activities reached from the body and exited at activities
            // with edges back into the body.
            parts.Add(new ActivityPart(redo, TargetsOfEdgesFrom(graph, body, redo), SourcesOfEdgesTo(graph, redo, body)));
        }

        return new ProcessTreeCut(ProcessTreeOperator.Loop, EnsureBoundaries(parts, graph));
    }

    /// <summary>
    /// An edge is treated as a body edge only if its source is not an end activity and its target
    /// is not a start activity; other edges are taken as loop-back edges.
    /// </summary>
    private static bool IsBodyEdge(ActivityReachability graph, int source, int target)
        => graph.HasEdge(source, target)
            && !graph.EndActivities.Get(source)
            && !graph.StartActivities.Get(target);

    /// <summary>
    /// A redo part is valid only if every body→redo edge leaves from a body end activity and every
    /// redo→body edge enters a body start activity. At least one edge must run each way, so a part
    /// reached from the body but never leading back fails.
    /// </summary>
    private static bool IsValidRedoPart(ActivityReachability graph, BitRow body, BitRow redo)
    {
        bool leavesBody = false;
        bool entersBody = false;

        foreach (int source in body.EnumerateSetBits())
        {
            foreach (int target in redo.EnumerateSetBits())
            {
                if (graph.HasEdge(source, target))
                {
                    if (!graph.EndActivities.Get(source))
                    {
                        return false;
                    }

                    leavesBody = true;
                }

                if (graph.HasEdge(target, source))
                {
                    if (!graph.StartActivities.Get(source))
                    {
                        return false;
                    }

                    entersBody = true;
                }
            }
        }

        return leavesBody && entersBody;
    }

    /// <summary>
    /// Replaces each empty start or end set through a record `with` copy, leaving the input parts
    /// as they were.
    /// </summary>
    private static IReadOnlyList<ActivityPart> EnsureBoundaries(IReadOnlyList<ActivityPart> parts, ActivityReachability graph)
    {
        var result = new List<ActivityPart>(parts.Count);

        foreach (var part in parts)
        {
            var start = part.StartActivities.IsEmpty()
                ? ActivitiesWithoutInternalPredecessors(graph, part.Activities)
                : part.StartActivities;

            var end = part.EndActivities.IsEmpty()
                ? ActivitiesWithoutInternalSuccessors(graph, part.Activities)
                : part.EndActivities;

            result.Add(part with { StartActivities = start, EndActivities = end });
        }

        return result;
    }

    /// <summary>
    /// Picks the activities with no incoming edge from inside the part. If every activity has one,
    /// as in a cycle A→B→A, the result is empty and the whole part is used.
    /// </summary>
    private static BitRow ActivitiesWithoutInternalPredecessors(ActivityReachability graph, BitRow part)
    {
        var result = graph.NewRow();

        foreach (int activity in part.EnumerateSetBits())
        {
            if (!part.EnumerateSetBits().Any(other => graph.HasEdge(other, activity)))
            {
                result.Set(activity);
            }
        }

        return result.IsEmpty() ? part.Clone() : result;
    }

    /// <summary>
    /// The mirror of the method above: it picks the activities with no outgoing edge inside the
    /// part and falls back to the whole part when none exists.
    /// </summary>
    private static BitRow ActivitiesWithoutInternalSuccessors(ActivityReachability graph, BitRow part)
    {
        var result = graph.NewRow();

        foreach (int activity in part.EnumerateSetBits())
        {
            if (!part.EnumerateSetBits().Any(other => graph.HasEdge(activity, other)))
            {
                result.Set(activity);
            }
        }

        return result.IsEmpty() ? part.Clone() : result;
    }

    /// <summary>
    /// Tests every unordered pair once, so areRelated runs n(n-1)/2 times. Components are returned
    /// sorted by the index of their root, which gives a fixed order for the same input.
    /// </summary>
    private static List<BitRow> ConnectedComponents(int size, Func<int, int, bool> areRelated)
    {
        var parent = new int[size];
        for (int index = 0; index < size; index++)
        {
            parent[index] = index;
        }

        for (int left = 0; left < size; left++)
        {
            for (int right = left + 1; right < size; right++)
            {
                if (areRelated(left, right))
                {
                    Union(parent, left, right);
                }
            }
        }

        var groups = new Dictionary<int, BitRow>();
        for (int index = 0; index < size; index++)
        {
            int root = Find(parent, index);
            if (!groups.TryGetValue(root, out var group))
            {
                group = new BitRow(size);
                groups[root] = group;
            }

            group.Set(index);
        }

        return groups
            .OrderBy(entry => entry.Key)
            .Select(entry => entry.Value)
            .ToList();
    }

    /// <summary>
    /// Uses path halving: each visited node is pointed at its grandparent, which shortens later
    /// lookups.
    /// </summary>
    private static int Find(int[] parent, int index)
    {
        while (parent[index] != index)
        {
            parent[index] = parent[parent[index]];
            index = parent[index];
        }

        return index;
    }

    private static void Union(int[] parent, int left, int right)
    {
        int leftRoot = Find(parent, left);
        int rightRoot = Find(parent, right);
        if (leftRoot != rightRoot)
        {
            // No rank or size is used; the right-hand root is always attached under the left-hand
            // root.
            parent[rightRoot] = leftRoot;
        }
    }

    /// <summary>
    /// True if any activity in `from` can reach any activity in `to`.
    /// </summary>
    private static bool PartReaches(ActivityReachability graph, BitRow from, BitRow to)
        => from.EnumerateSetBits().Any(source => to.EnumerateSetBits().Any(target => graph.CanReach(source, target)));

    /// <summary>
    /// Returns the activities in `to` that have a direct edge from any activity in `from`.
    /// </summary>
    private static BitRow TargetsOfEdgesFrom(ActivityReachability graph, BitRow from, BitRow to)
    {
        var result = graph.NewRow();
        foreach (int source in from.EnumerateSetBits())
        {
            foreach (int target in to.EnumerateSetBits())
            {
                if (graph.HasEdge(source, target))
                {
                    result.Set(target);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the activities in `from` that have a direct edge into any activity in `to`.
    /// </summary>
    private static BitRow SourcesOfEdgesTo(ActivityReachability graph, BitRow from, BitRow to)
    {
        var result = graph.NewRow();
        foreach (int source in from.EnumerateSetBits())
        {
            foreach (int target in to.EnumerateSetBits())
            {
                if (graph.HasEdge(source, target))
                {
                    result.Set(source);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Builds a new row of the part's length with only the bits set in both rows, leaving both
    /// inputs unchanged.
    /// </summary>
    private static BitRow Intersect(BitRow part, BitRow mask)
    {
        var result = new BitRow(part.Length);
        foreach (int index in part.EnumerateSetBits())
        {
            if (mask.Get(index))
            {
                result.Set(index);
            }
        }

        return result;
    }
}

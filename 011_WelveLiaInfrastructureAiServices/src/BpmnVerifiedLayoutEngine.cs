/*
 * Lays out a BPMN graph: it gives every node a position and size, gives every edge an orthogonal
 * route, and then checks the geometry. ApplyLayout first moves lane-less flow nodes into a lane
 * that their sequence flow leads to. It then lays out the scopes from the root down, routes each
 * edge around the nodes of its own scope with a grid A* search, and checks the result with
 * FindDefects. Each retry widens the gap, for at most three tries. All methods change the shared
 * LayoutGraph in place: coordinates, sizes, parent and child links, and routing points.
 */
using System.Diagnostics.CodeAnalysis;
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

[SuppressMessage(
    "Maintainability",
    "CA1502",
    Justification = "BPMN layout planning and validation form one deterministic transaction and cannot be split without sharing the same layout model.")]
public sealed class BpmnVerifiedLayoutEngine
{
    /// <summary>
    /// Margin pads every scope and lane, Clearance is the padding a route keeps from obstacles
    /// during search, and ContainerHeaderSize reserves the pool header on the left and the
    /// subprocess header on the top.
    /// </summary>
    private const double Margin = 60, Clearance = 18, ContainerHeaderSize = 30;

    public void ApplyLayout(LayoutGraph graph, CancellationToken cancellationToken)
    {
        // Lane assignment runs once, before any attempt, because LayoutScope reads the parent
        // links it changes.
        AssignStructuralLanes(graph, cancellationToken);
        for (var attempt = 0; attempt < 3; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The gap is 100, then 180, then 260. Each attempt resets every position, so attempts
            // do not build on each other; task sizes only grow, through Math.Max.
            LayoutScope(null, graph, 100 + (attempt * 80), cancellationToken);
            foreach (var edge in graph.Edges)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var scope = Scope(edge.Source);
                // A scope mismatch throws at once and is not retried, because a larger gap cannot
                // fix it.
                if (!ReferenceEquals(scope, Scope(edge.Target))) throw new InvalidOperationException("Sequence flow crosses a subprocess boundary.");
                // Obstacles include the edge's own source and target, so the search cannot cut
                // through either end node.
                var obstacles = graph.Nodes.Where(node => node.Type is not (NodeType.Pool or NodeType.Lane) && ReferenceEquals(Scope(node), scope)).ToArray();
                edge.RoutingPoints = Route(edge, obstacles, cancellationToken);
            }

            var defects = FindDefects(graph);
            if (defects.Count == 0) return;
            // A route with no path is stored as an empty list and reported as "Missing route", so
            // a failed search leads to a retry with a wider gap.
            if (attempt == 2) throw new InvalidOperationException("BPMN layout did not pass geometric validation: " + string.Join("; ", defects.Take(10)));
        }
    }

    /// <summary>
    /// Static and independent of ApplyLayout, so it can check any graph, and it returns every
    /// defect rather than stopping at the first one.
    /// </summary>
    public static IReadOnlyList<string> FindDefects(LayoutGraph graph)
    {
        var defects = new List<string>();
        foreach (var node in graph.Nodes)
        {
            // After AssignStructuralLanes, this flags only nodes for which no lane was reachable.
            if (NeedsLane(node)) defects.Add("Structural node outside lanes: " + node.Id);
            if (!double.IsFinite(node.X) || !double.IsFinite(node.Y) || !float.IsFinite(node.Width) || !float.IsFinite(node.Height) || node.Width <= 0 || node.Height <= 0) defects.Add("Invalid bounds: " + node.Id);
            // The right and bottom edges get a tolerance of 1 to absorb float rounding from the
            // Width and Height casts; the left and top edges get none.
            if (node.ParentNode is { } parent && (node.X < parent.X || node.Y < parent.Y || node.X + node.Width > parent.X + parent.Width + 1 || node.Y + node.Height > parent.Y + parent.Height + 1)) defects.Add("Child outside parent: " + node.Id);
        }
        var nodes = graph.Nodes.ToArray();
        for (var i = 0; i < nodes.Length; i++)
            for (var j = i + 1; j < nodes.Length; j++)
            {
                var a = nodes[i]; var b = nodes[j];
                // The pair check is quadratic in the node count. Nodes nested in one another are
                // skipped, and overlaps smaller than 1 unit, or nodes that only touch, are not
                // counted.
                if (!IsAncestor(a, b) && !IsAncestor(b, a) && a.X < b.X + b.Width - 1 && b.X < a.X + a.Width - 1 && a.Y < b.Y + b.Height - 1 && b.Y < a.Y + a.Height - 1)
                    defects.Add("Overlapping nodes: " + a.Id + ", " + b.Id);
            }
        foreach (var edge in graph.Edges)
        {
            if (edge.RoutingPoints.Count < 2) defects.Add("Missing route: " + edge.Id);
            var scope = Scope(edge.Source);
            // Only nodes in the edge's own scope count, and the edge's endpoints are excluded,
            // since the route's first and last segments meet them. The padding here is 0, while
            // the search used Clearance.
            foreach (var node in nodes.Where(n => !ReferenceEquals(n, edge.Source) && !ReferenceEquals(n, edge.Target) && n.Type is not (NodeType.Pool or NodeType.Lane) && ReferenceEquals(Scope(n), scope)))
                for (var p = 1; p < edge.RoutingPoints.Count; p++)
                    if (Intersects(edge.RoutingPoints[p - 1], edge.RoutingPoints[p], node, 0)) defects.Add("Route " + edge.Id + " crosses node " + node.Id);
        }
        return defects;
    }

    /// <summary>
    /// The type pattern binds before the &amp;&amp; operators, so this is true for a start event,
    /// end event, task or gateway that is not border-attached and sits directly in a pool or
    /// subprocess that also contains lanes.
    /// </summary>
    private static bool NeedsLane(LayoutNode node) => node.Type is NodeType.StartEvent or NodeType.EndEvent or NodeType.Task or NodeType.Gateway && !node.IsBorderAttached && node.ParentNode is { Type: NodeType.Pool or NodeType.SubProcess } parent && parent.Children.Any(child => child.Type == NodeType.Lane);

    private static void AssignStructuralLanes(LayoutGraph graph, CancellationToken ct)
    {
        // Anchors are the nodes that were already in a lane before this pass. ToDictionary throws
        // on duplicate ids. Nodes moved below are not added, so one moved node never anchors
        // another.
        var anchors = graph.Nodes.Where(node => node.ParentNode?.Type == NodeType.Lane).ToDictionary(node => node.Id, node => node.ParentNode!, StringComparer.Ordinal);
        foreach (var node in graph.Nodes.Where(NeedsLane))
        {
            ct.ThrowIfCancellationRequested();
            // Start events, and merge gateways (more than one incoming flow, exactly one outgoing
            // flow), look downstream first; every other node looks upstream first. The opposite
            // direction is the fallback.
            var forward = node.Type == NodeType.StartEvent || node is { Type: NodeType.Gateway } && graph.Edges.Count(edge => ReferenceEquals(edge.Target, node)) > 1 && graph.Edges.Count(edge => ReferenceEquals(edge.Source, node)) == 1;
            var lane = FindConnectedLane(node, forward, graph, anchors) ?? FindConnectedLane(node, !forward, graph, anchors);
            // When no lane is found, the node stays put and FindDefects later reports it.
            if (lane is not null && node.ParentNode is { } oldLane)
            {
                oldLane.Children.Remove(node);
                node.ParentNode = lane;
                node.GroupId = lane.Id;
                node.LaneId = lane.Id;
                lane.Children.Add(node);
            }
        }
    }

    /// <summary>
    /// Breadth-first search along sequence flows in one direction, staying inside the node's scope.
    /// It returns the lane of the nearest pre-existing lane member, or null.
    /// </summary>
    private static LayoutNode? FindConnectedLane(LayoutNode node, bool forward, LayoutGraph graph, IReadOnlyDictionary<string, LayoutNode> anchors)
    {
        var scope = Scope(node);
        var visited = new HashSet<string>(StringComparer.Ordinal) { node.Id };
        var queue = new Queue<LayoutNode>();
        queue.Enqueue(node);
        while (queue.TryDequeue(out var current))
        {
            if (anchors.TryGetValue(current.Id, out var lane)) return lane;
            foreach (var next in graph.Edges.Where(edge => edge.Type == EdgeType.SequenceFlow && (forward ? ReferenceEquals(edge.Source, current) : ReferenceEquals(edge.Target, current))).Select(edge => forward ? edge.Target : edge.Source))
            {
                // visited.Add makes cycles and shared successors terminate, because each id is
                // queued only once.
                if (!ReferenceEquals(Scope(next), scope) || !visited.Add(next.Id)) continue;
                queue.Enqueue(next);
            }
        }
        return null;
    }

    private static bool IsAncestor(LayoutNode ancestor, LayoutNode node)
    {
        for (var parent = node.ParentNode; parent is not null; parent = parent.ParentNode) if (ReferenceEquals(parent, ancestor)) return true;
        return false;
    }
    /// <summary>
    /// Returns the nearest ancestor that is not a lane, or null at the root, so a lane and its
    /// parent pool share one scope.
    /// </summary>
    private static LayoutNode? Scope(LayoutNode node) { var parent = node.ParentNode; while (parent?.Type == NodeType.Lane) parent = parent.ParentNode; return parent; }
    /// <summary>
    /// Moves a node and its whole subtree, which keeps inner layouts that were computed from the
    /// origin intact.
    /// </summary>
    private static void Shift(LayoutNode node, double x, double y) { node.X += x; node.Y += y; foreach (var child in node.Children) Shift(child, x, y); }

    private static void LayoutScope(LayoutNode? owner, LayoutGraph graph, double gap, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The direct children of the owner, with null meaning the root.
        var bev = graph.Nodes.Where(n => ReferenceEquals(n.ParentNode, owner)).ToArray();
        var lanes = bev.Where(n => n.Type == NodeType.Lane).ToArray();
        // Lane members are laid out as peers of the owner's direct content, so all of them share
        // one set of rank columns.
        var content = bev.Where(n => n.Type != NodeType.Lane).Concat(lanes.SelectMany(n => n.Children)).ToArray();
        foreach (var child in content)
        {
            // Nested pools and subprocesses are laid out from the origin and later moved into
            // place, together with their descendants, by Shift.
            child.X = 0; child.Y = 0;
            if (child.Type is NodeType.Pool or NodeType.SubProcess) LayoutScope(child, graph, gap, ct);
            else if (child.Type == NodeType.Task)
            {
                child.Width = Math.Max(child.Width, 212);
                // Height grows by 20 for each full 26 characters past 90. For example, a
                // 142-character label gives (142-90)/26 = 2, so the height is 144; a 100-character
                // label stays at 104.
                child.Height = Math.Max(child.Height, 104 + (20 * Math.Max(0, (child.Label.Length - 90) / 26)));
            }
        }
        // An empty container gets a fixed 300 by 180 size; an empty root changes nothing.
        if (content.Length == 0 && lanes.Length == 0) { if (owner is not null) { owner.Width = 300; owner.Height = 180; } return; }
        var ids = content.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        // Feedback edges are left out so that the remaining flow can be ranked as an acyclic
        // graph.
        var edges = graph.Edges.Where(e => ids.Contains(e.Source.Id) && ids.Contains(e.Target.Id) && !e.IsFeedback).ToArray();
        var indegree = content.ToDictionary(n => n.Id, n => edges.Count(e => ReferenceEquals(e.Target, n)));
        var ranks = content.ToDictionary(n => n.Id, _ => 0);
        // Kahn's algorithm. Each node's rank is the longest path to it from a source, so a node
        // always sits right of every non-feedback predecessor.
        var ready = new Queue<LayoutNode>(content.Where(n => indegree[n.Id] == 0));
        var visited = 0;
        while (ready.TryDequeue(out var node))
        {
            visited++;
            foreach (var edge in edges.Where(e => ReferenceEquals(e.Source, node)))
            {
                ranks[edge.Target.Id] = Math.Max(ranks[edge.Target.Id], ranks[node.Id] + 1);
                if (--indegree[edge.Target.Id] == 0) ready.Enqueue(edge.Target);
            }
        }
        // Any node left unvisited sits on a cycle of non-feedback edges.
        if (visited != content.Length) throw new InvalidOperationException("Cannot layer a cyclic BPMN graph without a feedback edge.");
        var columns = content.GroupBy(n => ranks[n.Id]).OrderBy(g => g.Key).ToArray();
        var columnX = new Dictionary<int, double>();
        var innerWidth = Margin + (lanes.Length > 0 ? 40 : 0);
        // Each column is as wide as its widest node plus the gap. For example, with lanes and gap
        // 100, widths of 212 and 36 give columns at x 100 and 412, an innerWidth of 548 and a
        // laneWidth of 608.
        foreach (var column in columns) { columnX[column.Key] = innerWidth; innerWidth += column.Max(n => n.Width) + gap; }
        var laneWidth = innerWidth + Margin; var laneY = Margin;
        var identities = new List<(LayoutNode? Lane, LayoutNode[] Nodes)>();
        // The owner's own content forms an unnamed band above the lanes.
        var ownerContent = content.Where(n => ReferenceEquals(n.ParentNode, owner)).ToArray();
        if (ownerContent.Length > 0) identities.Add((null, ownerContent));
        identities.AddRange(lanes.Select(lane => (lane, lane.Children.ToArray())));
        foreach (var identity in identities)
        {
            var groups = identity.Nodes.GroupBy(n => ranks[n.Id]).Select(column => (column.Key, column.ToArray())).ToArray();
            var rows = new List<double>();
            // The row height is the tallest node at that row index across the band's columns, so
            // the nodes of a row line up.
            foreach (var column in groups) for (var row = 0; row < column.Item2.Length; row++) { if (row == rows.Count) rows.Add(column.Item2[row].Height); else rows[row] = Math.Max(rows[row], column.Item2[row].Height); }
            var laneHeight = 180d; var rowY = laneY + Margin;
            foreach (var column in groups)
            {
                var cy = rowY;
                // Nodes are centred vertically within their row. cy keeps the trailing gap, which
                // pads the bottom of the band.
                for (var row = 0; row < column.Item2.Length; row++) { var node = column.Item2[row]; Shift(node, columnX[column.Key], cy + ((rows[row] - node.Height) / 2)); cy += rows[row] + gap; }
                // A single row of tasks with gap 100 gives 60 + 104 + 100 + 60 = 324, while the
                // minimum height is 180.
                laneHeight = Math.Max(laneHeight, cy - laneY + Margin);
            }
            if (identity.Lane is not null) { identity.Lane.X = Margin; identity.Lane.Y = laneY; identity.Lane.Width = (float)(laneWidth - Margin); identity.Lane.Height = (float)laneHeight; }
            laneY += laneHeight;
        }
        if (owner is not null)
        {
            // The container size is computed relative to its own origin; the outer scope then
            // moves it as a whole.
            owner.Width = (float)(laneWidth + Margin); owner.Height = (float)(laneY + Margin);
            var left = owner.Type == NodeType.Pool ? ContainerHeaderSize : 0d;
            var top = owner.Type == NodeType.SubProcess ? ContainerHeaderSize : 0d;
            for (var i = 0; i < lanes.Length; i++)
            {
                // Each lane is stretched down to the next lane's top, or to the owner's bottom, so
                // the lanes fill the container without gaps.
                var lane = lanes[i]; var next = i + 1 < lanes.Length ? lanes[i + 1].Y : owner.Height;
                if (i == 0 && ownerContent.Length == 0) lane.Y = top;
                lane.X = left; lane.Width = (float)(owner.Width - left); lane.Height = (float)(next - lane.Y);
            }
        }
    }

    private static List<RoutingPoint> Route(LayoutEdge edge, IReadOnlyList<LayoutNode> nodes, CancellationToken ct)
    {
        var sourcePort = new RoutingPoint(edge.Source.X + edge.Source.Width, edge.Source.CenterY);
        var targetPort = new RoutingPoint(edge.Target.X, edge.Target.CenterY);
        var source = new RoutingPoint(sourcePort.X + 36, sourcePort.Y);
        var target = new RoutingPoint(targetPort.X - 36, targetPort.Y);
        // Candidate grid lines are placed 36 outside every obstacle edge, plus the two stub
        // points. Appending these points guarantees that IndexOf finds them.
        var xs = nodes.SelectMany(n => new[] { n.X - 36, n.X + n.Width + 36 }).Append(source.X).Append(target.X).Distinct().Order().ToArray();
        var ys = nodes.SelectMany(n => new[] { n.Y - 36, n.Y + n.Height + 36 }).Append(source.Y).Append(target.Y).Distinct().Order().ToArray();
        var start = (Array.IndexOf(xs, source.X), Array.IndexOf(ys, source.Y));
        var goal = (Array.IndexOf(xs, target.X), Array.IndexOf(ys, target.Y));
        var queue = new PriorityQueue<(int X, int Y), double>();
        var score = new Dictionary<(int, int), double> { [start] = 0 };
        var previous = new Dictionary<(int, int), (int, int)>();
        queue.Enqueue(start, 0);
        var found = false;
        while (queue.TryDequeue(out var current, out _))
        {
            ct.ThrowIfCancellationRequested();
            if (current == goal) { found = true; break; }
            foreach (var step in new[] { (current.X - 1, current.Y), (current.X + 1, current.Y), (current.X, current.Y - 1), (current.X, current.Y + 1) })
            {
                if (step.Item1 < 0 || step.Item1 >= xs.Length || step.Item2 < 0 || step.Item2 >= ys.Length) continue;
                var a = new RoutingPoint(xs[current.X], ys[current.Y]); var b = new RoutingPoint(xs[step.Item1], ys[step.Item2]);
                // A step is allowed only if its segment stays outside every obstacle padded by
                // Clearance.
                if (nodes.Any(n => Intersects(a, b, n, Clearance))) continue;
                var next = score[current] + Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);
                // A* with Manhattan length as both cost and heuristic, without a closed set. Stale
                // queue entries are simply expanded again, and turns cost nothing extra.
                if (!score.TryGetValue(step, out var old) || next < old) { score[step] = next; previous[step] = current; queue.Enqueue(step, next + Math.Abs(b.X - target.X) + Math.Abs(b.Y - target.Y)); }
            }
        }
        if (!found) return [];
        // The path is collected backwards from the target port, then reversed. The port-to-stub
        // segments at both ends are not checked by the search.
        var points = new List<RoutingPoint> { targetPort, target };
        var cursor = goal;
        while (cursor != start)
        {
            cursor = previous[cursor];
            points.Add(new RoutingPoint(xs[cursor.Item1], ys[cursor.Item2]));
        }
        points.Add(sourcePort);
        points.Reverse();
        var simplified = new List<RoutingPoint>();
        foreach (var point in points)
        {
            if (simplified.Count > 0 && simplified[^1].X == point.X && simplified[^1].Y == point.Y) continue;
            while (simplified.Count >= 2 && ((simplified[^2].X == simplified[^1].X && simplified[^1].X == point.X) || (simplified[^2].Y == simplified[^1].Y && simplified[^1].Y == point.Y))) simplified.RemoveAt(simplified.Count - 1);
            simplified.Add(point);
        }
        return simplified;
    }

    private static bool Intersects(RoutingPoint a, RoutingPoint b, LayoutNode n, double padding)
    {
        var left = n.X - padding; var right = n.X + n.Width + padding; var top = n.Y - padding; var bottom = n.Y + n.Height + padding;
        // A segment is treated as horizontal when its endpoints share Y, and as vertical
        // otherwise. Strict comparisons mean that a segment running along the padded border does
        // not count as a crossing.
        return a.Y == b.Y
            ? a.Y > top && a.Y < bottom && Math.Max(Math.Min(a.X, b.X), left) < Math.Min(Math.Max(a.X, b.X), right)
            : a.X > left && a.X < right && Math.Max(Math.Min(a.Y, b.Y), top) < Math.Min(Math.Max(a.Y, b.Y), bottom);
    }
}

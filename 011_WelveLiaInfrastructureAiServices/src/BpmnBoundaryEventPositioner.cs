/*
 * Moves border-attached nodes onto the edges of their host node, working one host at a time in
 * three passes. First, each node gets the side that faces its outgoing targets. Next, it moves off
 * any side that one of the host's own edges already uses, according to the handles from
 * BpmnConnectionHandleResolver. Finally, the nodes are spread along each side and their label
 * placement is set. Host and target coordinates are read, not changed, so they must be final
 * before Position runs.
 */
using WelveLia.Infrastructure.Ai.Models.Layout;
using WelveLia.Shared.Enums;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

// Places border-attached events (timers, messages, errors, escalations, compensations, conditions, etc.)
// so that each one hangs off its host node along the axis of its outgoing edges.
public static class BpmnBoundaryEventPositioner
{
        /// <summary>
        /// Targets are averaged into one point and compared with the host centre. With host centre
        /// (100,50) and target centre (300,80), dx is 200 and dy is 30, so the result is Right. A
        /// node with no non-dummy outgoing edges goes to Bottom.
        /// </summary>
        static HandleHelper.HandlePosition DetermineBestSide(LayoutNode boundaryEvent, LayoutNode host, LayoutGraph graph)
        {
        var outEdges = graph.Edges
                .Where(e => e.Source.Id == boundaryEvent.Id && !e.Target.IsDummy)
                .ToList();

        if (outEdges.Count == 0)
            return HandleHelper.HandlePosition.Bottom;

        var targetCenterX = outEdges.Average(e => e.Target.X + e.Target.Width / 2d);
        var targetCenterY = outEdges.Average(e => e.Target.Y + e.Target.Height / 2d);
        var hostCenterX   = host.X + host.Width  / 2d;
        var hostCenterY   = host.Y + host.Height / 2d;

        var dx = targetCenterX - hostCenterX;
        var dy = targetCenterY - hostCenterY;

        // A tie, where |dy| equals |dx|, goes to the vertical axis. When the targets sit exactly
        // on the host centre, the result is Bottom.
        return Math.Abs(dy) >= Math.Abs(dx)
            ? (dy >= 0 ? HandleHelper.HandlePosition.Bottom : HandleHelper.HandlePosition.Top)
            : (dx >= 0 ? HandleHelper.HandlePosition.Right  : HandleHelper.HandlePosition.Left);
        }

    /// <summary>
    /// Returns true if any real edge touching the host has its host-end handle on the given side.
    /// The handle index is read as a target handle when the host is the edge's target, and as a
    /// source handle otherwise.
    /// </summary>
    static bool HasHostEdgeConflict(
        LayoutNode host,
        HandleHelper.HandlePosition side,
        IReadOnlyDictionary<LayoutEdge, (int SourceHandle, int TargetHandle)> connectionHandles)
    {
        foreach (var (edge, handles) in connectionHandles)
        {
            if (edge.Source.Id != host.Id && edge.Target.Id != host.Id)
                continue;

            var hostIsTarget = edge.Target.Id == host.Id;
            var other = hostIsTarget ? edge.Source : edge.Target;
            if (other.IsDummy)
                continue;

            // Edges to border nodes of this same host are skipped, so a host's own boundary events
            // never block a side.
            if (other.IsBorderAttached && (other.HostNode ?? other.ParentNode)?.Id == host.Id)
                continue;

            var conflictSide = hostIsTarget
                ? HandleHelper.GetHandlePosition(handles.TargetHandle, HandleHelper.HandleType.Target)
                : HandleHelper.GetHandlePosition(handles.SourceHandle, HandleHelper.HandleType.Source);

            if (conflictSide == side)
                return true;
        }

        return false;
    }

    public static void Position(LayoutGraph graph)
    {
        // Border-attached nodes with neither HostNode nor ParentNode are left where they are.
        var boundaryNodes = graph.Nodes
            .Where(n => n.IsBorderAttached && (n.HostNode ?? n.ParentNode) != null)
            .ToList();

        // Handles are resolved once, before any node moves, so pass 2 does not see sides taken
        // during this run.
        var connectionHandles = BpmnConnectionHandleResolver.Resolve(graph);

        foreach (var hostGroup in boundaryNodes.GroupBy(b => (b.HostNode ?? b.ParentNode)!.Id))
        {
            // HostNode takes precedence over ParentNode, matching the grouping key.
            var host = hostGroup.First().HostNode ?? hostGroup.First().ParentNode!;

            // Pass 1: pick the best side for each border node.
            var assigned = new Dictionary<LayoutNode, HandleHelper.HandlePosition>();
            foreach (var bn in hostGroup)
                assigned[bn] = DetermineBestSide(bn, host, graph);

            // Pass 2: move a border node off its side if one of the host's edges already occupies it.
            // Edges to other border nodes on the same host are ignored.
            foreach (var bn in hostGroup)
            {
                var side = assigned[bn];
                if (!HasHostEdgeConflict(host, side, connectionHandles))
                    continue;

                // The opposite side is tried first, then the two perpendicular sides. Left falls
                // into the default arm.
                var alternatives = side switch
                {
                    HandleHelper.HandlePosition.Bottom => new[] { HandleHelper.HandlePosition.Top,    HandleHelper.HandlePosition.Right, HandleHelper.HandlePosition.Left  },
                    HandleHelper.HandlePosition.Top    => new[] { HandleHelper.HandlePosition.Bottom, HandleHelper.HandlePosition.Left,  HandleHelper.HandlePosition.Right },
                    HandleHelper.HandlePosition.Right  => new[] { HandleHelper.HandlePosition.Bottom, HandleHelper.HandlePosition.Top,   HandleHelper.HandlePosition.Left  },
                    _                                  => new[] { HandleHelper.HandlePosition.Top,    HandleHelper.HandlePosition.Bottom, HandleHelper.HandlePosition.Right },
                };

                // The conflict test ignores which border node is checked. Every node assigned to a
                // conflicting side therefore moves to the same alternative. If all alternatives
                // conflict, the original side is kept.
                assigned[bn] = alternatives.FirstOrDefault(alt => !HasHostEdgeConflict(host, alt, connectionHandles), side);
            }

            // Pass 3: distribute border nodes evenly along each side.
            foreach (var (side, sideGroup) in assigned.GroupBy(kvp => kvp.Value).ToDictionary(g => g.Key, g => g.Select(kvp => kvp.Key).OrderBy(e => e.Label).ToList()))
            {
                var count      = sideGroup.Count;
                var horizontal = side == HandleHelper.HandlePosition.Top || side == HandleHelper.HandlePosition.Bottom;
                var sideLen    = horizontal ? (float)host.Width : (float)host.Height;
                var maxDim     = (float)sideGroup.Max(ev => horizontal ? ev.Width : ev.Height);
                // Example: with a side 100 long and three nodes 36 wide, the margin is 18 and the
                // gap is (100-36)/2 = 32. The centres fall at 18, 50 and 82. A single node sits at
                // 50, the midpoint.
                var margin     = Math.Min(sideLen / 2d, maxDim / 2d);

                for (var i = 0; i < count; i++)
                {
                    var frac = count == 1 ? sideLen / 2d : margin + i * (sideLen - 2 * margin) / (count - 1);

                    var node = sideGroup[i];

                    // The label goes on the side facing away from the host.
                    node.LabelPlacement = side switch
                    {
                        HandleHelper.HandlePosition.Top    => LabelPlacementType.Top,
                        HandleHelper.HandlePosition.Bottom => LabelPlacementType.Bottom,
                        HandleHelper.HandlePosition.Left   => LabelPlacementType.Left,
                        _                                  => LabelPlacementType.Right
                    };

                    switch (side)
                    {
                        case HandleHelper.HandlePosition.Bottom:
                            node.X = host.X + frac - node.Width / 2d;
                            // Each node's centre lies on the host border, so it straddles the
                            // edge, half inside and half outside.
                            node.Y = host.Y + host.Height - node.Height / 2d;
                            break;
                        case HandleHelper.HandlePosition.Top:
                            node.X = host.X + frac - node.Width / 2d;
                            node.Y = host.Y - node.Height / 2d;
                            break;
                        case HandleHelper.HandlePosition.Right:
                            node.X = host.X + host.Width - node.Width / 2d;
                            node.Y = host.Y + frac - node.Height / 2d;
                            break;
                        case HandleHelper.HandlePosition.Left:
                            node.X = host.X - node.Width / 2d;
                            node.Y = host.Y + frac - node.Height / 2d;
                            break;
                    }
                }
            }
        }
    }
}

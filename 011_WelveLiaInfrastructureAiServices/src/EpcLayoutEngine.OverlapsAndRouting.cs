using Microsoft.Extensions.Logging;
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

/// <summary>
/// Implements the EPC flow diagram layout algorithm (7-phase pipeline) targeting BPMN DI output.
///
/// Design goals (in order of priority):
/// 1. No overlapping elements — collision-free at the end of every phase
/// 2. No excessive gaps/clusters — compact, predictable spacing
/// 3. No unnecessary edge bends — orthogonal routing with minimal bends
/// 4. Compact distribution of the main flow — flow backbone drives layout
/// 5. Artifacts handled as actually documented — bottom-row placement, collision-checked
/// 6. Decisions/gateways as clear branch structures — XOR gateways with proper branch placement
///
/// Phase A: Pre-processing and graph decomposition
/// Phase B: Flow-backbone extraction
/// Phase C: Layering
/// Phase D: Horizontal placement — backbone-first, compact, unified barycenter + forward-propagate
/// Phase E: Artifact placement and collision handling
/// Phase F: Orthogonal edge routing
/// Phase G: Post-generation QA and adjustment
/// </summary>
public partial class EpcLayoutEngine
{
    /// <summary>
    /// Post-layout spatial overlap correction. Runs after all 7 phases to fix any
    /// node overlaps that the phases themselves may have introduced.
    /// 
    /// Strategy:
    /// 1. First, spread the artifact columns (left and right of the flow center) vertically
    ///    so artifacts within the same column don't overlap.
    /// 2. Then snap artifacts away from backbone elements (Phase E may place them too close).
    /// 3. Resolve artifact-artifact overlaps, then flow-flow overlaps.
    /// 4. Finally resolve any remaining overlaps among all real nodes.
    /// </summary>
    private void ResolveOverlaps(GraphComponent component)
    {
        // Dummy nodes take no part in overlap correction.
        var realNodes = component.Nodes.Where(n => !n.IsDummy).ToList();

        // Separate artifacts from flow nodes
        var flowNodes = realNodes.Where(n => !ArtifactTypes.Contains(n.BpmnElementType)).ToList();
        var artifactNodes = realNodes.Where(n => ArtifactTypes.Contains(n.BpmnElementType)).ToList();

        int totalIterations = 0;

        // ===== PASS 1: Spread artifact columns vertically =====
        // Split artifacts into two columns around the flow's X center. Within each column,
        // sort by Y and ensure minimum vertical gap.
        double flowCenterX = flowNodes.Any() ? flowNodes.Average(n => n.CenterX) : 0;
        {
            // Columns are split by the flow's mean center. With no flow nodes the center is 0, and
            // every artifact with CenterX at or above 0 lands in the second column.
            var mainCol = artifactNodes.Where(a => a.CenterX < flowCenterX).OrderBy(a => a.Y).ToList();
            var revCol = artifactNodes.Where(a => a.CenterX >= flowCenterX).OrderBy(a => a.Y).ToList();

            totalIterations += SpreadColumnVertically(mainCol, 2.0);
            totalIterations += SpreadColumnVertically(revCol, 2.0);
        }

        // ===== PASS 2: Snap artifacts away from backbone elements =====
        // Artifacts placed by Phase E or moved by the column spread above may overlap
        // backbone elements. Push artifacts outward if they overlap.
        for (int pass = 0; pass < 20; pass++)
        {
            bool anyMoved = false;

            foreach (var artifact in artifactNodes)
            {
                foreach (var stationary in flowNodes)
                {
                    if (NodesOverlap(artifact, stationary))
                    {
                        anyMoved = true;
                        totalIterations++;
                        // Flow nodes stay fixed here. A snapped artifact may land on another node,
                        // which the next round or the column spread handles.
                        SnapNodeAway(artifact, stationary, 2.0);
                    }
                }
            }

            // Stops only after a full round with no overlap; otherwise it ends after 20 rounds and
            // later passes continue.
            if (!anyMoved)
                break;

            // After snapping artifacts, re-spread the artifact columns
            {
                // Columns are rebuilt from current positions, since snapping can stack artifacts
                // in one column.
                var mainCol = artifactNodes.Where(a => a.CenterX < flowCenterX).OrderBy(a => a.Y).ToList();
                var revCol = artifactNodes.Where(a => a.CenterX >= flowCenterX).OrderBy(a => a.Y).ToList();
                totalIterations += SpreadColumnVertically(mainCol, 2.0);
                totalIterations += SpreadColumnVertically(revCol, 2.0);
            }
        }

        // ===== PASS 3: Resolve artifact-vs-artifact overlaps =====
        // Only among themselves — the lower artifact is placed below the upper one.
        for (int pass = 0; pass < 10; pass++)
        {
            bool anyMoved = false;

            for (int i = 0; i < artifactNodes.Count; i++)
            {
                for (int j = i + 1; j < artifactNodes.Count; j++)
                {
                    if (!NodesOverlap(artifactNodes[i], artifactNodes[j]))
                        continue;

                    anyMoved = true;
                    totalIterations++;
                    // With equal centers the lower-index node is kept as the upper one.
                    var upper = artifactNodes[i].CenterY <= artifactNodes[j].CenterY ? artifactNodes[i] : artifactNodes[j];
                    var lower = ReferenceEquals(upper, artifactNodes[i]) ? artifactNodes[j] : artifactNodes[i];
                    // The lower artifact goes directly under the upper one whatever its X. This
                    // can create a new overlap, hence the repeated passes.
                    lower.Y = upper.Y + upper.Height + 2.0;
                }
            }

            if (!anyMoved)
                break;
        }

        // ===== PASS 4: Resolve flow-vs-flow overlaps =====
        for (int pass = 0; pass < 5; pass++)
        {
            bool anyMoved = false;

            for (int i = 0; i < flowNodes.Count; i++)
            {
                for (int j = i + 1; j < flowNodes.Count; j++)
                {
                    if (!NodesOverlap(flowNodes[i], flowNodes[j]))
                        continue;

                    anyMoved = true;
                    totalIterations++;
                    // Both nodes move, which can create new overlaps. Any still left after five
                    // passes go on to the final pass.
                    PushNodesApart(flowNodes[i], flowNodes[j], 2.0);
                }
            }

            if (!anyMoved)
                break;
        }

        // ===== PASS 5: Resolve remaining overlaps among all real nodes =====
        for (int pass = 0; pass < 10; pass++)
        {
            bool anyMoved = false;

            for (int i = 0; i < realNodes.Count; i++)
            {
                for (int j = i + 1; j < realNodes.Count; j++)
                {
                    if (!NodesOverlap(realNodes[i], realNodes[j]))
                        continue;

                    anyMoved = true;
                    totalIterations++;

                    bool aArtifact = ArtifactTypes.Contains(realNodes[i].BpmnElementType);
                    bool bArtifact = ArtifactTypes.Contains(realNodes[j].BpmnElementType);

                    // An artifact paired with a flow node always moves alone. Two nodes of the
                    // same kind are both pushed.
                    if (aArtifact && !bArtifact)
                        SnapNodeAway(realNodes[i], realNodes[j], 2.0);
                    else if (bArtifact && !aArtifact)
                        SnapNodeAway(realNodes[j], realNodes[i], 2.0);
                    else
                        PushNodesApart(realNodes[i], realNodes[j], 2.0);
                }
            }

            if (!anyMoved)
                break;
        }

        // Counts individual moves, including column-spread shifts, not distinct overlapping pairs.
        if (totalIterations > 0)
        {
            _logger?.LogInformation("Resolved {Count} node overlaps during post-layout pass", totalIterations);
        }
    }

    /// <summary>
    /// Spreads a sorted column vertically to ensure minimum gaps between nodes.
    /// </summary>
    private static int SpreadColumnVertically(List<LayoutNode> sorted, double gap)
    {
        int moved = 0;
        for (int i = 1; i < sorted.Count; i++)
        {
            var point1 = sorted[i - 1]; var point2 = sorted[i];
            // Uses the previous node's already-adjusted Y, so one push cascades down the column.
            // Previous Y 100, height 40 and gap 2 put the next Y at 142 or more. Nodes only ever
            // move down, and this relies on the list being sorted by Y.
            double required = point1.Y + point1.Height + gap;
            if (point2.Y < required) 
            { 
                point2.Y = required; 
                moved++; 
            }
        }
        return moved;
    }

    /// <summary>
    /// Checks whether two layout nodes overlap in the XY plane.
    /// </summary>
    private static bool NodesOverlap(LayoutNode a, LayoutNode b)
    {
        // Shapes that only touch along an edge do not count as overlapping.
        bool xOverlap = !(a.X + a.Width <= b.X || b.X + b.Width <= a.X);
        bool yOverlap = !(a.Y + a.Height <= b.Y || b.Y + b.Height <= a.Y);
        return xOverlap && yOverlap;
    }

    /// <summary>
    /// Snaps a movable node away from a stationary node. Moves vertically
    /// if the vertical overlap is the smaller one, otherwise moves horizontally.
    /// </summary>
    private void SnapNodeAway(LayoutNode movable, LayoutNode stationary, double gap)
    {
        // Both extents are positive only for overlapping nodes; every caller checks NodesOverlap
        // first.
        double xOverlap = Math.Min(movable.X + movable.Width, stationary.X + stationary.Width)
                        - Math.Max(movable.X, stationary.X);
        double yOverlap = Math.Min(movable.Y + movable.Height, stationary.Y + stationary.Height)
                        - Math.Max(movable.Y, stationary.Y);

        // On a tie the node moves vertically. Equal centers send it below or to the right of the
        // stationary node.
        if (yOverlap <= xOverlap)
        {
            // Vertical overlap is smaller → move vertically (push away from center)
            if (movable.CenterY >= stationary.CenterY)
                movable.Y = stationary.Y + stationary.Height + gap;
            else
                movable.Y = stationary.Y - movable.Height - gap;
        }
        else
        {
            // Horizontal overlap is smaller → move horizontally
            if (movable.CenterX >= stationary.CenterX)
                movable.X = stationary.X + stationary.Width + gap;
            else
                movable.X = stationary.X - movable.Width - gap;
        }

        _logger?.LogDebug(
            "Snapped artifact '{Label}' away from '{Stationary}' to ({X:F1}, {Y:F1})",
            movable.Label, stationary.Label, movable.X, movable.Y);
    }

    /// <summary>
    /// Pushes two overlapping nodes apart along the shorter axis of the overlap.
    /// </summary>
    private static void PushNodesApart(LayoutNode a, LayoutNode b, double gap)
    {
        double xOverlap = Math.Min(a.X + a.Width, b.X + b.Width)
                        - Math.Max(a.X, b.X);
        double yOverlap = Math.Min(a.Y + a.Height, b.Y + b.Height)
                        - Math.Max(a.Y, b.Y);

        if (yOverlap <= xOverlap)
        {
            // Each node moves half the overlap plus the gap, so the pair ends 2 × gap apart. A
            // 10-unit overlap with gap 2 shifts each node by 7 and leaves a 4-unit space.
            double shift = (yOverlap / 2.0) + gap;
            // With equal centers, a moves up or left and b moves down or right.
            if (a.CenterY <= b.CenterY) { a.Y -= shift; b.Y += shift; }
            else { a.Y += shift; b.Y -= shift; }
        }
        else
        {
            double shift = (xOverlap / 2.0) + gap;
            if (a.CenterX <= b.CenterX) { a.X -= shift; b.X += shift; }
            else { a.X += shift; b.X -= shift; }
        }
    }

    /// <summary>
    /// Adjusts Y-coordinates after permutation to reduce total edge length.
    /// Runs a relaxation loop that moves each node toward the average Y-center of its
    /// connected nodes, keeping the order and spacing within its layer.
    /// </summary>
    private void RelaxYCoordinates(List<LayerInfo> layers, int maxIterations)
    {
        // A maxIterations of zero or less leaves every Y untouched.
        for (int iter = 0; iter < maxIterations; iter++)
        {
            bool moved = false;

            // RELAXATION: Ideal Y = average Y-center of adjacent nodes (real predecessors and successors).
            foreach (var layer in layers)
            {
                foreach (var node in layer.Nodes)
                {
                    // Feedback edges are left out, so loop edges take no part in the average.
                    var adjacent = node.IncomingEdges.Where(e => !e.IsFeedback).Select(e => e.Source)
                               .Concat(node.OutgoingEdges.Where(e => !e.IsFeedback).Select(e => e.Target))
                               .ToList();

                    if (adjacent.Any())
                    {
                        // Averages the neighbours' centers, then converts back to a top edge.
                        // Neighbour centers 100 and 200 with node height 40 give avgY 130.
                        double avgY = adjacent.Average(n => n.Y + (n.Height / 2.0)) - (node.Height / 2.0);

                        // Bounds use Y values already moved in this iteration. With no earlier
                        // node in the layer the floor is 0, so the first node never rises above Y
                        // = 0.
                        double minY = layer.Nodes.Where(n2 => n2.PositionInLayer < node.PositionInLayer)
                                               .Select(n2 => n2.Y + n2.Height + _config.NodeGapY)
                                               .DefaultIfEmpty(0.0).Max();

                        // With no later node in the layer the ceiling is effectively unbounded.
                        double maxY = layer.Nodes.Where(n2 => n2.PositionInLayer > node.PositionInLayer)
                                              .Select(n2 => n2.Y - _config.NodeGapY - node.Height)
                                              .DefaultIfEmpty(float.MaxValue).Min();

                        // When the bounds cross, minY wins, so spacing below the earlier node
                        // outranks room above the later one.
                        double targetY = Math.Max(minY, Math.Min(maxY, avgY));
                        // Moves of one unit or less are ignored so the loop can converge instead
                        // of chasing tiny shifts.
                        if (Math.Abs(targetY - node.Y) > 1.0)
                        {
                            node.Y = targetY;
                            moved = true;
                        }
                    }
                }
            }

            if (!moved)
            {
                // converged
                break;
            }
        }
    }

    /// <summary>
    /// Phase F: Orthogonal Edge Routing.
    /// All edges are routed using vertical or horizontal segments.
    /// Feedback edges (loops) are routed separately after the regular edges.
    /// </summary>
    private void PhaseF_OrthogonalRouting(GraphComponent component, List<LayerInfo> layers)
    {
        _logger?.LogDebug("Phase F: Orthogonal routing");

        // Build spatial index for collision detection
        var rtree = BuildRTree(component.Nodes);

        // Diagnostic: log node positions of the first edges before routing
        foreach (var edge in component.Edges.Where(e => !e.IsFeedback).Take(10))
        {
            _logger?.LogInformation(
                "Edge {EdgeId}: {SourceLabel} ({SourceType}, X={SourceX:F1}) → {TargetLabel} ({TargetType}, X={TargetX:F1})",
                edge.Id, edge.Source.Label, edge.Source.BpmnElementType, edge.Source.X,
                edge.Target.Label, edge.Target.BpmnElementType, edge.Target.X);
        }

        // Route all non-feedback edges
        foreach (var edge in component.Edges.Where(e => !e.IsFeedback))
        {
            // Regular edges are all routed before any feedback edge. The spatial index is built
            // once from all nodes, dummies included.
            RouteEdge(edge, rtree);
        }

        // Route feedback edges (loops)
        foreach (var edge in component.Edges.Where(e => e.IsFeedback))
        {
            RouteFeedbackEdge(edge, rtree);
        }
    }

    /// <summary>
    /// Builds a simple spatial index of nodes for collision detection.
    /// </summary>
    private SimpleRTree BuildRTree(List<LayoutNode> nodes)
    {
        var rtree = new SimpleRTree();
        foreach (var node in nodes)
        {
            rtree.Insert(node);
        }
        return rtree;
    }

    /// <summary>
    /// Routes a single edge using orthogonal bends.
    /// </summary>
    private void RouteEdge(LayoutEdge edge, SimpleRTree rtree)
    {
        // Cleared first so routing an edge again replaces its points instead of appending to them.
        edge.RoutingPoints.Clear();

        var source = edge.Source;
        var target = edge.Target;

        var sourcePoint = GetHandlePoint(source, target, true, edge.Type);
        var targetPoint = GetHandlePoint(target, source, false, edge.Type);

        _logger?.LogWarning(
            "Edge {EdgeId} ({EdgeType}) routing: source=({SX:F1},{SY:F1}) target=({TX:F1},{TY:F1})",
            edge.Id, edge.Type, sourcePoint.X, sourcePoint.Y, targetPoint.X, targetPoint.Y);

        // Always add source as starting point
        edge.RoutingPoints.Add(sourcePoint);

        // Directions for initial offsets
        var sourceDir = DetermineDirection(source, target, true);
        var targetDir = DetermineDirection(target, source, false);

        // The 16-unit stub runs straight out of the chosen side before any bend.
        var offsetSource = ApplyOffset(sourcePoint, sourceDir, 16);
        edge.RoutingPoints.Add(offsetSource);

        var offsetTarget = ApplyOffset(targetPoint, targetDir, 16);

        // Compute collision-avoiding breakpoints between the offset points
        var breakpoints = CalculateBreakpointsAdvanced(offsetSource, offsetTarget, rtree, source, target, sourceDir, targetDir);
        // Final point order is source, source stub, breakpoints, target stub, target, so every
        // edge has at least four points.
        foreach (var bp in breakpoints)
        {
            edge.RoutingPoints.Add(bp);
        }

        edge.RoutingPoints.Add(offsetTarget);

		// Always add target as ending point
		edge.RoutingPoints.Add(targetPoint);

        _logger?.LogDebug("Edge {EdgeId} routed with {PointCount} waypoints",
            edge.Id, edge.RoutingPoints.Count);
    }

    /// <summary>
    /// Determines what direction (Left, Right, Top, Bottom) one node should anchor towards.
    /// </summary>
    private Direction DetermineDirection(LayoutNode from, LayoutNode to, bool isSource)
    {
        double dx = to.CenterX - from.CenterX;
        double dy = to.CenterY - from.CenterY;

        // Events are checked first, so a type in both the event and gateway sets is treated as an
        // event. Artifacts are reached only for types in neither set.
        bool fromEvent = EventTypes.Contains(from.BpmnElementType);
        bool fromGateway = GatewayTypes.Contains(from.BpmnElementType);

        // Events exit from the bottom and receive from the top
        if (fromEvent)
        {
            // For events, relative position is ignored: incoming edges always enter at the top and
            // outgoing edges leave at the bottom.
            if (!isSource)
                return Direction.Top;
            return Direction.Bottom;
        }

        if (fromGateway)
        {
            // Get outgoing edges (only non-feedback)
            var outgoing = from.OutgoingEdges.Where(e => !e.IsFeedback).ToList();
            int outCount = outgoing.Count;

            if (isSource)
            {
                if (outCount == 1) return Direction.Bottom; // Single outgoing edge: centered below diamond

                if (outCount == 2)
                {
                    // Check which branch this edge goes to
                    int branchIndex = outgoing.FindIndex(e => e.Target == to);
                    // Branch order follows OutgoingEdges order. If no non-feedback edge reaches
                    // the target, the index is -1 and the edge exits right.
                    if (branchIndex == 0) return Direction.Left; // First XOR branch exits left
                    return Direction.Right; // Other XOR branch exits right
                }
                
                // Multi-branch (>= 3): exit toward the target's side
                if (dx < 0) return Direction.Left;
                // With three or more branches, a target straight below (dx = 0) also exits right.
                return Direction.Right; 
            }
            else
            {
                // Incoming edge: find its position among incoming edges
                var incoming = from.IncomingEdges.Where(e => !e.IsFeedback).ToList();
                int inCount = incoming.Count;

                if (inCount == 1) return Direction.Top; // Single incoming edge: centered above diamond

                if (inCount == 2)
                {
                    // Merges follow the same rule: the first incoming non-feedback edge enters
                    // left, any other enters right.
                    int mergeIndex = incoming.FindIndex(e => e.Source == to);
                    if (mergeIndex == 0) return Direction.Left;
                    return Direction.Right;
                }

                if (dx < 0) return Direction.Left;
                return Direction.Right;
            }
        }
        
        // ARTIFACTS (Data Objects, Data Stores) — always anchor horizontally to their side.
        // Never basing artifact orientation on vertical Y positions preserves clean, predictable BPMN routing.
        if (ArtifactTypes.Contains(from.BpmnElementType))
        {
            // Source is the artifact
            if (from.CenterX > to.CenterX)
                return Direction.Left;
            else
                return Direction.Right;
        }

        // Standard activities: horizontal / mostly-horizontal
        if (Math.Abs(dx) > Math.Abs(dy))
        {
            // A tie between |dx| and |dy| falls to the vertical branch, and coincident centers
            // give Top.
            return dx > 0 ? Direction.Right : Direction.Left;
        }
        else
        {
            return dy > 0 ? Direction.Bottom : Direction.Top;
        }
    }

    /// <summary>
    /// Applies an orthogonal offset to a node handle operating from a given direction.
    /// </summary>
    private RoutingPoint ApplyOffset(RoutingPoint point, Direction direction, double offset)
    {
        // Any other Direction value returns the point unchanged.
        return direction switch
        {
            Direction.Left => new RoutingPoint(point.X - offset, point.Y),
            Direction.Right => new RoutingPoint(point.X + offset, point.Y),
            Direction.Top => new RoutingPoint(point.X, point.Y - offset),
            Direction.Bottom => new RoutingPoint(point.X, point.Y + offset),
            _ => point
        };
    }
}

using Microsoft.Extensions.Logging;
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

public partial class EpcLayoutEngine
{
    /// <summary>
    /// Advanced path calculation that checks for obstacles and creates paths that go around nodes.
    /// </summary>
    private List<RoutingPoint> CalculateBreakpointsAdvanced(
        RoutingPoint startPoint,
        RoutingPoint endPoint,
        SimpleRTree rtree,
        LayoutNode source,
        LayoutNode target,
        Direction sourceDirection,
        Direction targetDirection)
    {
        var breakpoints = new List<RoutingPoint>();
        // The box spans the two endpoints, padded by EdgeMinGap on each side. This makes a node
        // just beside the straight span count as an obstacle. For example, start (100,50), end
        // (300,200) and gap 10 give the box (90,40)-(310,210).
        var bbox = new BoundingBox
        {
            MinX = Math.Min(startPoint.X, endPoint.X) - _config.EdgeMinGap,
            MinY = Math.Min(startPoint.Y, endPoint.Y) - _config.EdgeMinGap,
            MaxX = Math.Max(startPoint.X, endPoint.X) + _config.EdgeMinGap,
            MaxY = Math.Max(startPoint.Y, endPoint.Y) + _config.EdgeMinGap
        };
        // The start and end points sit on the borders of the source and target, so the query box
        // always reaches those two nodes. They are removed so they never count as obstacles for
        // their own edge.
        var obstacles = rtree.Query(bbox).Where(n => n != source && n != target).ToList();
        if (obstacles.Count == 0)
        {
            // No obstacles - but we still need waypoints for orthogonal routing
            // Create waypoints from edge position based on direction
            var isVerticalSource = sourceDirection == Direction.Top || sourceDirection == Direction.Bottom;
            var isVerticalTarget = targetDirection == Direction.Top || targetDirection == Direction.Bottom;
            var isHorizontalSource = sourceDirection == Direction.Right || sourceDirection == Direction.Left;
            var isHorizontalTarget = targetDirection == Direction.Right || targetDirection == Direction.Left;

            if (isVerticalSource && isVerticalTarget)
            {
                // Vertical flow: create horizontal middle segment
                var midY = (startPoint.Y + endPoint.Y) / 2;
                breakpoints.Add(new RoutingPoint(startPoint.X, midY));
                breakpoints.Add(new RoutingPoint(endPoint.X, midY));
            }
            else if (isHorizontalSource && isHorizontalTarget)
            {
                // Horizontal flow: create vertical middle segment
                var midX = (startPoint.X + endPoint.X) / 2;
                breakpoints.Add(new RoutingPoint(midX, startPoint.Y));
                breakpoints.Add(new RoutingPoint(midX, endPoint.Y));
            }
            else if (sourceDirection == Direction.Right || sourceDirection == Direction.Left)
            {
                // Source flows horizontally, create vertical middle segment for orthogonal turns
                var midX = (startPoint.X + endPoint.X) / 2;

                // If source is a gateway with multiple outgoing edges (fork/split),
                // prefer using target/child X to avoid weird midpoint stub
                if (GatewayTypes.Contains(source.BpmnElementType) &&
                    source.OutgoingEdges.Count(e => !e.IsFeedback) > 1)
                {
                    // Source is a gateway splitting into multiple branches
                    // Prefer target's X position to create cleaner fork layout
                    midX = endPoint.X;  // Use target X instead of average
                    // Here midX equals endPoint.X, so the second breakpoint equals endPoint. The
                    // route becomes an L: across at source height to the target's X, then straight
                    // down into it.
                    _logger?.LogInformation(
                        "Mixed flow waypoint for gateway SPLIT: using target X={MidX:F1} instead of average (source.X={SX:F1}, target.X={TX:F1})",
                        midX, startPoint.X, endPoint.X);
                }

                breakpoints.Add(new RoutingPoint(midX, startPoint.Y));
                breakpoints.Add(new RoutingPoint(midX, endPoint.Y));
            }
            else
            {
                // Source flows vertically, create horizontal middle segment for orthogonal turns
                var midY = (startPoint.Y + endPoint.Y) / 2;
                // This branch also covers any direction that is not one of the four sides, so such
                // edges get a horizontal middle segment.
                breakpoints.Add(new RoutingPoint(startPoint.X, midY));
                breakpoints.Add(new RoutingPoint(endPoint.X, midY));
            }
        }
        else
        {
            // Obstacles detected: use advanced avoidance path for orthogonal routing
            // This ensures edges route around obstacles while maintaining orthogonal (90-degree) turns
            var avoidancePath = CalculateAvoidancePathAdvanced(
                startPoint, endPoint, obstacles, sourceDirection, targetDirection);
            breakpoints.AddRange(avoidancePath);

            // Fallback: ensure at least 2 waypoints for orthogonal routing
            while (breakpoints.Count < 2)
            {
                if (breakpoints.Count == 0)
                {
                    var midY = (startPoint.Y + endPoint.Y) / 2;
                    breakpoints.Add(new RoutingPoint(startPoint.X, midY));
                }
                else if (breakpoints.Count == 1)
                {
                    breakpoints.Add(new RoutingPoint(endPoint.X, breakpoints[0].Y));
                }
            }
        }
        return breakpoints;
    }

    /// <summary>
    /// Advanced avoidance path that chooses the best route around obstacles.
    /// </summary>
    private List<RoutingPoint> CalculateAvoidancePathAdvanced(
        RoutingPoint startPoint,
        RoutingPoint endPoint,
        List<LayoutNode> obstacles,
        Direction sourceDirection,
        Direction targetDirection)
    {
        var path = new List<RoutingPoint>();

        // The advanced caller only gets here with at least one obstacle. This branch keeps the
        // method usable on an empty list.
        if (obstacles.Count == 0)
        {
            // No obstacles: simple direct path
            var midY = (startPoint.Y + endPoint.Y) / 2;
            path.Add(new RoutingPoint(startPoint.X, midY));
            path.Add(new RoutingPoint(endPoint.X, midY));
            return path;
        }

        // Find obstacle bounds
        var minObstacleX = obstacles.Min(o => o.X);
        // All obstacles are merged into one block using X/Y as the top-left corner. The detour
        // clears the whole block at once instead of weaving between nodes.
        var maxObstacleX = obstacles.Max(o => o.X + o.Width);
        var minObstacleY = obstacles.Min(o => o.Y);
        var maxObstacleY = obstacles.Max(o => o.Y + o.Height);

        // Determine best avoidance route based on direction and obstacle position
        if (sourceDirection == Direction.Bottom || sourceDirection == Direction.Top)
        {
            // Vertical source flow, avoid horizontally
            var midY = (startPoint.Y + endPoint.Y) / 2;
            // This compares the block's center with the span's center. On a tie the route goes to
            // the left. The 30 px clearance is fixed and does not follow EdgeMinGap.
            if ((minObstacleX + maxObstacleX) / 2 < (startPoint.X + endPoint.X) / 2)
            {
                // Obstacle is to the left, route to the right
                var avoidanceX = maxObstacleX + 30; // 30px buffer
                // The fourth point repeats endPoint, so the path ends exactly on the target
                // handle.
                path.Add(new RoutingPoint(startPoint.X, midY));
                path.Add(new RoutingPoint(avoidanceX, midY));
                path.Add(new RoutingPoint(avoidanceX, endPoint.Y));
                path.Add(new RoutingPoint(endPoint.X, endPoint.Y));
            }
            else
            {
                // Obstacle is to the right, route to the left
                var avoidanceX = minObstacleX - 30; // 30px buffer
                path.Add(new RoutingPoint(startPoint.X, midY));
                path.Add(new RoutingPoint(avoidanceX, midY));
                path.Add(new RoutingPoint(avoidanceX, endPoint.Y));
                path.Add(new RoutingPoint(endPoint.X, endPoint.Y));
            }
        }
        else
        {
            // Horizontal source flow, avoid vertically
            // Turn before the obstacle block (never past the target X, never behind the source)
            // This keeps the first leg at source height clear of the obstacles
            var turnX = endPoint.X >= startPoint.X
                ? Math.Max(startPoint.X, Math.Min(endPoint.X, minObstacleX - 30))
                : Math.Min(startPoint.X, Math.Max(endPoint.X, maxObstacleX + 30));
            if ((minObstacleY + maxObstacleY) / 2 < (startPoint.Y + endPoint.Y) / 2)
            {
                // Obstacle is above, route below
                var avoidanceY = maxObstacleY + 30; // 30px buffer
                path.Add(new RoutingPoint(turnX, startPoint.Y));  // Turn before obstacles
                path.Add(new RoutingPoint(turnX, avoidanceY));    // Go down
                path.Add(new RoutingPoint(endPoint.X, avoidanceY));  // Go over to target
                path.Add(new RoutingPoint(endPoint.X, endPoint.Y));  // Final approach
                _logger?.LogInformation("Avoidance path for horizontal source with obstacle above: turning at X={MidX:F1}, avoiding at Y={AvoidY:F1}", turnX, avoidanceY);
            }
            else
            {
                // Obstacle is below, route above
                var avoidanceY = minObstacleY - 30; // 30px buffer
                path.Add(new RoutingPoint(turnX, startPoint.Y));  // Turn before obstacles
                path.Add(new RoutingPoint(turnX, avoidanceY));    // Go up
                path.Add(new RoutingPoint(endPoint.X, avoidanceY));  // Go over to target
                path.Add(new RoutingPoint(endPoint.X, endPoint.Y));  // Final approach
                _logger?.LogInformation("Avoidance path for horizontal source with obstacle below: turning at X={MidX:F1}, avoiding at Y={AvoidY:F1}", turnX, avoidanceY);
            }
        }

        // Ensure minimum breakpoints
        if (path.Count < 2)
        {
            var midY = (startPoint.Y + endPoint.Y) / 2;
            path.Clear();
            path.Add(new RoutingPoint(startPoint.X, midY));
            path.Add(new RoutingPoint(endPoint.X, midY));
        }

        return path;
    }

    /// <summary>
    /// Routes feedback edges (loops) with side-by-side routing around diagram.
    /// </summary>
    private void RouteFeedbackEdge(LayoutEdge edge, SimpleRTree rtree)
    {
        // Clearing first means re-routing replaces the points rather than appending to them.
        edge.RoutingPoints.Clear();

        var source = edge.Source;
        var target = edge.Target;

        // For feedback edges, route from source handle to target handle with side routing
        var sourceHandle = GetHandlePoint(source, target, true, edge.Type);
        var targetHandle = GetHandlePoint(target, source, false, edge.Type);

        edge.RoutingPoints.Add(sourceHandle);

        // Create side offset for feedback loop (go around to the side)
        var sideOffset = Math.Max(source.Width, target.Width) + _config.NodeGapX * 2;
        // A source left of the target loops out to the right. Equal X, or a source to the right,
        // loops out to the left.
        var dirSign = source.X < target.X ? 1 : -1; // Determine which side to route around

        // Add middle points for side routing
        edge.RoutingPoints.Add(new RoutingPoint(
            sourceHandle.X + sideOffset * dirSign,
            sourceHandle.Y));
        // Both middle points share one X, so the loop is two horizontal legs joined by one
        // vertical leg. No obstacle check is made against the tree here.
        edge.RoutingPoints.Add(new RoutingPoint(
            sourceHandle.X + sideOffset * dirSign,
            targetHandle.Y));

        edge.RoutingPoints.Add(targetHandle);
    }

    /// <summary>
    /// EPC-specific handle selection (event-driven process chains).
    /// Uses target positioning relative to source in X-axis:
    /// - For gateway outgoing: connect from appropriate side (left/right) based on target position
    /// - For gateway incoming: connect from appropriate side (left/right)
    /// - For events: traditional bottom/top connection
    /// - For other elements: left/right or bottom/top connection depending on relative position
    /// </summary>
    private RoutingPoint GetHandlePoint(LayoutNode node, LayoutNode other, bool isSource, EdgeType edgeType = EdgeType.SequenceFlow)
    {
        // Special handling for artifact nodes (annotations, data objects): always align with flow nodes
        // This must be checked FIRST before any direction-dependent logic
        if (ArtifactTypes.Contains(node.BpmnElementType))
        {
            // Artifacts connect to the horizontal centerline of their associated flow node
            // Determine which side to attach based on relative X position
            if (node.CenterX > other.CenterX)
            {
                // Target is to the LEFT of artifact: attach to artifact's LEFT
                var leftHandle = new RoutingPoint(node.X, node.CenterY);
                _logger?.LogWarning(
                    "Handle for ARTIFACT {NodeLabel} (isSource={IsSource}, artifact on RIGHT of {OtherLabel}): LEFT-center handle ({X:F1}, {Y:F1})",
                    node.Label, isSource, other.Label, leftHandle.X, leftHandle.Y);
                return leftHandle;
            }
            else
            {
                // Target is to the RIGHT of artifact: attach to artifact's RIGHT
                var rightHandle = new RoutingPoint(node.X + node.Width, node.CenterY);
                _logger?.LogWarning(
                    "Handle for ARTIFACT {NodeLabel} (isSource={IsSource}, artifact on LEFT of {OtherLabel}): RIGHT-center handle ({X:F1}, {Y:F1})",
                    node.Label, isSource, other.Label, rightHandle.X, rightHandle.Y);
                return rightHandle;
            }
        }

        // Special handling for event nodes: single exit at bottom-center
        if (EventTypes.Contains(node.BpmnElementType))
        {
            // An event always leaves from bottom-center whatever its outgoing count. Both branches
            // produce the same point and differ only in the log text.
            if (isSource)
            {
                var outCount = node.OutgoingEdges.Where(e => !e.IsFeedback).ToList().Count;
                if (outCount == 1)
                {
                    // Single exit: from bottom-center
                    var singleExitHandle = new RoutingPoint(node.CenterX, node.Y + node.Height);
                    _logger?.LogWarning(
                        "Handle for EVENT {NodeLabel} (isSource={IsSource}, {OutCount} outgoing): SINGLE exit from BOTTOM-center ({X:F1}, {Y:F1})",
                        node.Label, isSource, outCount, singleExitHandle.X, singleExitHandle.Y);
                    return singleExitHandle;
                }
                else
                {
                    // Multiple exits: from bottom-center (even though it's unusual for intermediate)
                    var multiHandle = new RoutingPoint(node.CenterX, node.Y + node.Height);
                    _logger?.LogWarning(
                        "Handle for EVENT {NodeLabel} (isSource={IsSource}, {OutCount} outgoing): MULTIPLE exits from bottom-center ({X:F1}, {Y:F1})",
                        node.Label, isSource, outCount, multiHandle.X, multiHandle.Y);
                    return multiHandle;
                }
            }
            else
            {
                // Target: from top-center
                var topHandle = new RoutingPoint(node.CenterX, node.Y);
                _logger?.LogWarning(
                    "Handle for EVENT {NodeLabel} (isSource={IsSource}): top-center ({X:F1}, {Y:F1})",
                    node.Label, isSource, topHandle.X, topHandle.Y);
                return topHandle;
            }
        }

        // EPC-specific logic: For gateways, use target positioning to decide left/right
        // For other nodes: use relative position
        if (GatewayTypes.Contains(node.BpmnElementType))
        {
            if (isSource)
            {
                // Source: use target's X position to decide left/right for outgoing edges
                var outgoingEdges = node.OutgoingEdges.Where(e => !e.IsFeedback).ToList();
                var outCount = outgoingEdges.Count;
                // Feedback edges are excluded from the count. A gateway with no non-feedback
                // outgoing edges therefore skips the first two branches and lands in the
                // relative-position branch.
                if (outCount == 1)
                {
                    // Single outgoing edge: use straight vertical exit (bottom center)
                    var singleExitHandle = new RoutingPoint(node.CenterX, node.Y + node.Height);
                    _logger?.LogWarning(
                        "Handle for GATEWAY {NodeLabel} (isSource={IsSource}, {OutCount} outgoing): SINGLE exit from BOTTOM-center ({X:F1}, {Y:F1})",
                        node.Label, isSource, outCount, singleExitHandle.X, singleExitHandle.Y);
                    return singleExitHandle;
                }
                else if (outCount == 2)
                {
                    // Exactly 2 outgoing edges (XOR with 2 paths): distribute to opposite sides
                    // First edge (lower X) exits LEFT, second edge (higher X) exits RIGHT
                    // This prevents both edges from overlapping at the same point
                    var orderedTargets = outgoingEdges
                        .Select(e => e.Target)
                        .OrderBy(n => n.CenterX)
                        .ToList();
                    // Targets are ordered by CenterX, and only the lowest one exits LEFT. If
                    // `other` is not among the non-feedback targets, for example on a feedback
                    // edge, IndexOf returns -1 and the exit is RIGHT. If both edges go to the same
                    // node, IndexOf returns 0 for both, so both exit LEFT.
                    var isFirstEdge = orderedTargets.IndexOf(other) == 0;
                    var handleX = isFirstEdge ? node.X : (node.X + node.Width);
                    var exitHandle = new RoutingPoint(handleX, node.CenterY);
                    _logger?.LogWarning(
                        "Handle for GATEWAY {NodeLabel} (isSource={IsSource}, {OutCount} outgoing): exit from {Side}-center to {OtherLabel} at X={OtherX:F1} ({X:F1}, {Y:F1})",
                        node.Label, isSource, outCount, isFirstEdge ? "LEFT" : "RIGHT", other.Label, other.CenterX, exitHandle.X, exitHandle.Y);
                    return exitHandle;
                }
                else
                {
                    // 3+ outgoing edges: determine left/right based on relative position
                    var goingLeft = other.CenterX < node.CenterX;
                    var handleX = goingLeft ? node.X : (node.X + node.Width);
                    var exitHandle = new RoutingPoint(handleX, node.CenterY);
                    _logger?.LogWarning(
                        "Handle for GATEWAY {NodeLabel} (isSource={IsSource}, {OutCount} outgoing): MULTIPLE exit from {Side}-center to {OtherLabel} ({X:F1}, {Y:F1})",
                        node.Label, isSource, outCount, goingLeft ? "LEFT" : "RIGHT", other.Label, exitHandle.X, exitHandle.Y);
                    return exitHandle;
                }
            }
            else
            {
                // Target: determine entry point based on incoming edge count
                var incomingEdges = node.IncomingEdges.Where(e => !e.IsFeedback).ToList();
                var inCount = incomingEdges.Count;

                // As with outgoing edges, zero non-feedback incoming edges fall through to the
                // relative-position branch.
                if (inCount == 1)
                {
                    // Single incoming edge: use straight vertical entry (top center)
                    var singleEntryHandle = new RoutingPoint(node.CenterX, node.Y);
                    _logger?.LogWarning(
                        "Handle for GATEWAY {NodeLabel} (isSource={IsSource}, {InCount} incoming): SINGLE entry from TOP-center ({X:F1}, {Y:F1})",
                        node.Label, isSource, inCount, singleEntryHandle.X, singleEntryHandle.Y);
                    return singleEntryHandle;
                }
                else if (inCount == 2)
                {
                    // Exactly 2 incoming edges (XOR merge with 2 paths): distribute to opposite sides
                    // First edge (lower X) enters from LEFT, second edge (higher X) enters from RIGHT
                    // This prevents both edges from overlapping as they converge
                    var orderedSources = incomingEdges
                        .Select(e => e.Source)
                        .OrderBy(n => n.CenterX)
                        .ToList();
                    // This mirrors the two-way split. A source missing from the non-feedback list
                    // gets -1 and enters RIGHT. Two edges from the same source both enter LEFT.
                    // Sources with equal CenterX keep their edge order, because OrderBy is stable.
                    var isFirstEdge = orderedSources.IndexOf(other) == 0;
                    var handleX = isFirstEdge ? node.X : (node.X + node.Width);
                    var entryHandle = new RoutingPoint(handleX, node.CenterY);
                    _logger?.LogWarning(
                        "Handle for GATEWAY {NodeLabel} (isSource={IsSource}, {InCount} incoming): entry from {Side}-center from {OtherLabel} at X={OtherX:F1} ({X:F1}, {Y:F1})",
                        node.Label, isSource, inCount, isFirstEdge ? "LEFT" : "RIGHT", other.Label, other.CenterX, entryHandle.X, entryHandle.Y);
                    return entryHandle;
                }
                else
                {
                    // 3+ incoming edges: determine left/right based on relative position
                    var comingFromLeft = other.CenterX < node.CenterX;
                    var handleX = comingFromLeft ? node.X : (node.X + node.Width);
                    var entryHandle = new RoutingPoint(handleX, node.CenterY);
                    _logger?.LogWarning(
                        "Handle for GATEWAY {NodeLabel} (isSource={IsSource}, {InCount} incoming, other={OtherLabel} at {OtherX:F1}): MULTIPLE entry from {Side}-center ({X:F1}, {Y:F1})",
                        node.Label, isSource, inCount, other.Label, other.CenterX, comingFromLeft ? "LEFT" : "RIGHT", entryHandle.X, entryHandle.Y);
                    return entryHandle;
                }
            }
        }
        else
        {
            // For non-gateway nodes: use left/right or bottom/top depending on the dominant axis
            var dx = Math.Abs(other.CenterX - node.CenterX);
            var dy = Math.Abs(other.CenterY - node.CenterY);

            // The strict comparison sends a tie to top/bottom. Example: dx 150 and dy 80 give
            // left/right, while dx 80 and dy 80 give top/bottom.
            if (dx > dy)
            {
                // Horizontal layout: use left/right
                var goingLeft = other.CenterX < node.CenterX;
                var side = goingLeft ? Direction.Left : Direction.Right;
                var handleX = goingLeft ? node.X : (node.X + node.Width);
                var handle = new RoutingPoint(handleX, node.CenterY);
                _logger?.LogWarning(
                    "Handle for {NodeType} {NodeLabel} at X={NodeX:F1} (isSource={IsSource}, other={OtherLabel} at {OtherX:F1}): other is to {OtherSide}, using {Side}-center handle ({X:F1}, {Y:F1})",
                    node.BpmnElementType, node.Label, node.X, isSource, other.Label, other.CenterX,
                    goingLeft ? "LEFT" : "RIGHT", side.Equals(Direction.Left) ? "LEFT" : "RIGHT", handle.X, handle.Y);
                return handle;
            }
            else
            {
                // Vertical layout: use bottom/top
                var goingUp = other.CenterY < node.CenterY;
                var handle = new RoutingPoint(node.CenterX, goingUp ? node.Y : node.Y + node.Height);
                _logger?.LogWarning(
                    "Handle for {NodeType} {NodeLabel} at Y={NodeY:F1} (isSource={IsSource}, other={OtherLabel} at {OtherY:F1}): {Side}-center ({X:F1}, {Y:F1})",
                    node.BpmnElementType, node.Label, node.Y, isSource, other.Label, other.CenterY,
                    goingUp ? "TOP" : "BOTTOM", handle.X, handle.Y);
                return handle;
            }
        }
    }
}

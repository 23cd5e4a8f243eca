using WelveLia.PmmCore.Constants;
using WelveLia.PmmCore.Schema;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Constants.NotationElements;

namespace WelveLia.PmmTools.Import;

/// <summary>
/// Holds no state between calls; every method works by assigning to the X, Y, Width and Height of
/// the nodes and callouts passed in.
/// </summary>
public static class Autoscaling
{
    /// <summary>
    /// Range for the factor returned by GetUniformScale; for example a computed 0.2 becomes 0.5 and
    /// 6 becomes 4.
    /// </summary>
    private const double MinUniformScale = 0.5;
    private const double MaxUniformScale = 4;

    /// <summary>
    /// Expects absolute coordinates on input and leaves parent-relative ones, so the relative
    /// conversion at the end would subtract parent positions a second time if the same list were
    /// passed again.
    /// </summary>
    public static void ScaleNodes(string notation, List<ExportNode> nodes, bool keepProportions = false)
    {
        // Depths come from the ParentId chain before anything moves and set the order of the final
        // relative conversion; ToDictionary throws if two nodes share an Id.
        var nodeDepths = nodes.ToDictionary(n => n.Id, n => GetNodeDepth(nodes, n.Id));
        var callouts = nodes
            .Where(n => n.Callouts != null)
            .SelectMany(n => n.Callouts ?? new List<ExportCallout>())
            .ToList();
        // Both snapshots are read from the unscaled geometry, so boundary events keep their
        // original side and fraction along it and containers keep their original margins around
        // their children after every shape is resized.
        var boundaryNodesByParent = GetBoundaryNodes(nodes);
        var allContainerNodes = GetAllContainerNodes(nodes);

        // Proportional path: one factor for the whole diagram, then fixed-size shapes go back to
        // their default size around their centers; containers are scaled with everything else
        // rather than refitted.
        if (keepProportions)
        {
            ScaleUniformly(nodes, callouts, GetUniformScale(notation, nodes));
            ApplyDefaultSizeToFixedNodes(notation, nodes);
            ReorderBoundaryCoordinates(notation, boundaryNodesByParent);

            ConvertToRelativeCoordinates(nodes, callouts, nodeDepths);

            return;
        }

        // Boundary events and containers are left out here because boundary events are placed
        // later from their parent's edges and containers are refitted around their resized
        // children in ScaleContainerNodes.
        ScaleAllNodesAndCallouts(notation, nodes.Where(x => !BpmnElements.AllBoundaryEventElements.Contains(x.Type) &&
                !BpmnElements.AllContainerElements.Contains(x.Type)).ToList(),
            callouts);

        // The first root-level road that has children counts as the main pool;
        // RepositionEmptyPools finds it the same way again after refitting.
        var mainPool = nodes
            .Where(n => n.ParentId == null)
            .Where(n => n.Type is PmmToolsBpmnNodeTypes.HorizontalRoad or PmmToolsBpmnNodeTypes.VerticalRoad)
            .FirstOrDefault(n => n?.Children is { Count: > 0 });

        // The bounds are copied into a tuple of numbers before containers are refitted, so they
        // keep the pool's original frame; a zero width here makes RepositionEmptyPools return
        // without changes.
        var bpmnMainPoolBounds = mainPool is not null
            ? (mainPool.X, mainPool.Y, mainPool.Width, mainPool.Height)
            : (X: 0, Y: 0, Width: 0, Height: 0);

        ScaleContainerNodes(nodes, allContainerNodes);

        RepositionEmptyPools(nodes, bpmnMainPoolBounds);

        // Boundary events are placed only once their parents have final frames, and relative
        // conversion runs last because every earlier step works in absolute coordinates.
        ReorderBoundaryCoordinates(notation, boundaryNodesByParent);
        ConvertToRelativeCoordinates(nodes, callouts, nodeDepths);
    }

    /// <summary>
    /// Each shape proposes the factor that would give it the area of its default size, and the
    /// result is the median of those factors weighted by current area, so large shapes count more
    /// than small ones.
    /// </summary>
    public static double GetUniformScale(string notation, List<ExportNode> nodes)
    {
        // Boundary events, containers and shapes one unit or less in either dimension are ignored;
        // the size check also keeps actualArea above zero for the division.
        var scalableNodes = nodes.Where(node =>
                !BpmnElements.AllBoundaryEventElements.Contains(node.Type) &&
                !BpmnElements.AllContainerElements.Contains(node.Type) &&
                node.Width > 1 &&
                node.Height > 1)
            .ToList();
        // Resizable shapes are used when there are any, falling back to all scalable shapes.
        var resizableNodes = scalableNodes
            .Where(node => DefaultShapeSettings.IsResizable(node.Type, notation)).ToList();
        var weightedScales = (resizableNodes.Count > 0 ? resizableNodes : scalableNodes)
            .Select(node =>
            {
                var (defaultWidth, defaultHeight) = DefaultShapeSettings.GetSize(notation, node.Type);
                var actualArea = node.Width * node.Height;
                var targetArea = defaultWidth * defaultHeight;

                // Example: a 200 by 160 shape with a default of 100 by 80 has area 32000 against
                // 8000, giving a factor of sqrt(0.25) = 0.5 with weight 32000.
                return (Scale: Math.Sqrt(targetArea / actualArea), Weight: actualArea);
            })
            .OrderBy(item => item.Scale)
            .ToList();

        // With no usable shapes the diagram stays unscaled.
        if (weightedScales.Count == 0)
        {
            return 1;
        }

        // Walks the factors in ascending order until the running weight reaches half the total.
        // Example: factors 0.5, 1 and 2 with weights 100, 300 and 100 give a half of 250; the
        // running weight is 100, then 400, so 1 is chosen.
        var halfWeight = weightedScales.Sum(item => item.Weight) / 2;
        var accumulatedWeight = 0d;
        var selectedScale = weightedScales[^1].Scale;

        foreach (var (scale, weight) in weightedScales)
        {
            accumulatedWeight += weight;

            if (accumulatedWeight >= halfWeight)
            {
                selectedScale = scale;
                break;
            }
        }

        return Math.Clamp(selectedScale, MinUniformScale, MaxUniformScale);
    }

    /// <summary>
    /// Multiplies positions about the origin, so distances between shapes scale by the same factor
    /// as sizes. Sizes are rounded and kept at least 1 while positions are not rounded: a width of
    /// 1 at factor 0.5 gives 0.5, which Math.Round turns into 0 and Math.Max lifts back to 1.
    /// </summary>
    private static void ScaleUniformly(List<ExportNode> nodes, List<ExportCallout> callouts, double scale)
    {
        foreach (var shape in nodes.Cast<IShape>().Concat(callouts))
        {
            shape.X *= scale;
            shape.Y *= scale;
            shape.Width = Math.Max(1, Math.Round(shape.Width * scale));
            shape.Height = Math.Max(1, Math.Round(shape.Height * scale));
        }
    }

    /// <summary>
    /// Shapes the notation does not let resize get their exact default size, centered where the
    /// scaled shape was; boundary events are skipped because ReorderBoundaryCoordinates sizes and
    /// places them. Example: a 50 by 50 shape at (100, 100) with a 36 by 36 default keeps its
    /// center (125, 125) and moves to (107, 107).
    /// </summary>
    private static void ApplyDefaultSizeToFixedNodes(string notation, List<ExportNode> nodes)
    {
        foreach (var node in nodes.Where(node =>
                     !BpmnElements.AllBoundaryEventElements.Contains(node.Type) &&
                     !DefaultShapeSettings.IsResizable(node.Type, notation)))
        {
            var (defaultWidth, defaultHeight) = DefaultShapeSettings.GetSize(notation, node.Type);
            var centerX = node.X + node.Width / 2;
            var centerY = node.Y + node.Height / 2;

            node.Width = defaultWidth;
            node.Height = defaultHeight;
            node.X = centerX - defaultWidth / 2d;
            node.Y = centerY - defaultHeight / 2d;
        }
    }

    /// <summary>
    /// Callouts go first, while every node is still absolute, and only those whose GroupId matches
    /// a node are shifted; the rest stay absolute.
    /// </summary>
    private static void ConvertToRelativeCoordinates(
            List<ExportNode> nodes,
            IEnumerable<ExportCallout> callouts,
            Dictionary<string, int> nodeDepths)
    {
        foreach (var callout in callouts)
        {
            if (callout.GroupId != null)
            {
                var calloutHolder = nodes.FirstOrDefault(n => n.Id == callout.GroupId);
                if (calloutHolder != null)
                {
                    callout.X -= calloutHolder.X;
                    callout.Y -= calloutHolder.Y;
                }
            }
        }

        // Deepest nodes first, so each child subtracts its parent's absolute position before the
        // parent becomes relative. Example: R at (10, 10), P in R at (100, 50), C in P at (120,
        // 70): C becomes (20, 20), then P becomes (90, 40), and R stays put. A node whose ParentId
        // matches no node keeps its absolute position.
        foreach (var node in nodes.OrderByDescending(n => nodeDepths[n.Id]).ToList())
        {
            if (node.ParentId != null)
            {
                var parentNode = nodes.FirstOrDefault(n => n.Id == node.ParentId);
                if (parentNode != null)
                {
                    node.X -= parentNode.X;
                    node.Y -= parentNode.Y;
                }
            }
        }
    }

    /// <summary>
    /// Gives each boundary event its default size and centers it on the stored side of its parent
    /// at the stored fraction of that side, using the parent's current frame. Example: a parent at
    /// X 100 with width 200, side Top, fraction 0.25 and a 36-wide event gives X = 100 + 50 - 18 =
    /// 132, centering it at 150 on the top edge.
    /// </summary>
    private static void ReorderBoundaryCoordinates(
        string notation,
        Dictionary<ExportNode, List<BoundaryNodePlacementDto>> boundaryNodesByParent)
    {
        foreach (var (node, boundaryNodes) in boundaryNodesByParent)
        {
            foreach (var bNode in boundaryNodes)
            {
                var (defaultWidth, defaultHeight) = DefaultShapeSettings.GetSize(notation, bNode.Node.Type);
                bNode.Node.Width = defaultWidth;
                bNode.Node.Height = defaultHeight;

                switch (bNode.Align)
                {
                    case PositionDictionary.Top:
                        bNode.Node.X = node.X + node.Width * bNode.Percent - bNode.Node.Width / 2;
                        bNode.Node.Y = node.Y - bNode.Node.Height / 2;

                        break;
                    case PositionDictionary.Right:
                        bNode.Node.X = node.X + node.Width - bNode.Node.Width / 2;
                        bNode.Node.Y = node.Y + node.Height * bNode.Percent - bNode.Node.Height / 2;

                        break;
                    case PositionDictionary.Bottom:
                        bNode.Node.X = node.X + node.Width * bNode.Percent - bNode.Node.Width / 2;
                        bNode.Node.Y = node.Y + node.Height - bNode.Node.Height / 2;

                        break;
                    // Left and any other side value land here, on the parent's left edge.
                    default:
                        bNode.Node.X = node.X - bNode.Node.Width / 2;
                        bNode.Node.Y = node.Y + node.Height * bNode.Percent - bNode.Node.Height / 2;

                        break;
                }

                // Tying the event's callouts to it makes ConvertToRelativeCoordinates position
                // them relative to the event.
                bNode.Node.Callouts?.ForEach(c => c.GroupId = bNode.Node.Id);
            }
        }
    }

    /// <summary>
    /// For every non-road node with children, collects its boundary-event children with the side
    /// and fraction from GetAlignAndPercent, leaving out parents that have none. Children come from
    /// each node's Children list, not from ParentId, and the placements are computed here, before
    /// ScaleNodes changes any geometry.
    /// </summary>
    private static Dictionary<ExportNode, List<BoundaryNodePlacementDto>> GetBoundaryNodes(List<ExportNode> nodes)
    {
        return nodes
            .Where(x => x.Children is { Count: > 0 } &&
                        x.Type != PmmToolsBpmnNodeTypes.HorizontalRoad &&
                        x.Type != PmmToolsBpmnNodeTypes.VerticalRoad)
            .Select(parentNode => new
            {
                Parent = parentNode,
                BoundaryNodes = parentNode.Children
                    .Where(child => BpmnElements.AllBoundaryEventElements.Contains(child.Type))
                    .Select(bn =>
                    {
                        var (percent, align) = GetAlignAndPercent(parentNode, bn);

                        return new BoundaryNodePlacementDto(bn, percent, align);
                    })
            })
            .Where(x => x.BoundaryNodes.Any())
            .ToDictionary(x => x.Parent, v => v.BoundaryNodes.ToList());
    }

    /// <summary>
    /// For each container matched by filter, finds its children among all non-boundary nodes
    /// through childFilter and measures the margin between each container edge and the children's
    /// bounding box. Example: a container from X 0 to 500 around children spanning 40 to 420 has
    /// left margin 40 and right margin 80. A container without children gets all margins 0.
    /// </summary>
    private static List<ContainerNodeWithOffsets> GetNodesWithOffsets(
        List<ExportNode> nodes,
        Func<ExportNode, bool> filter,
        Func<ExportNode, ExportNode, bool> childFilter)
    {
        return nodes.Where(filter).Select(g =>
        {
            var childrenNodes = nodes
                .Where(n => !BpmnElements.AllBoundaryEventElements.Contains(n.Type))
                .Where(n => childFilter(n, g))
                .ToList();
            var leftOffset = 0d;
            var rightOffset = 0d;
            var topOffset = 0d;
            var bottomOffset = 0d;
            var leftMost = childrenNodes.MinBy(n => n.X);
            var rightMost = childrenNodes.MaxBy(n => n.X + n.Width);
            var topMost = childrenNodes.MinBy(n => n.Y);
            var bottomMost = childrenNodes.MaxBy(n => n.Y + n.Height);

            if (leftMost != null && topMost != null && rightMost != null && bottomMost != null)
            {
                leftOffset = leftMost.X - g.X;
                topOffset = topMost.Y - g.Y;
                rightOffset = g.X + g.Width - (rightMost.X + rightMost.Width);
                bottomOffset = g.Y + g.Height - (bottomMost.Y + bottomMost.Height);
            }

            return new ContainerNodeWithOffsets(g, leftOffset, rightOffset, topOffset, bottomOffset, childrenNodes);
        }).ToList();
    }

    /// <summary>
    /// Ordinary containers own the nodes whose ParentId is theirs. GroupNone containers own nodes
    /// by geometry: a node counts if its top-left corner lies inside the group's rectangle and its
    /// X and Y both differ from the group's, which also keeps the group out of its own list.
    /// </summary>
    private static List<ContainerNodeWithOffsets> GetAllContainerNodes(List<ExportNode> nodes)
    {
        return GetNodesWithOffsets(nodes,
                x => BpmnElements.AllContainerElements
                    .Except([RoadNodeTypes.GroupNone]).Contains(x.Type),
                (n, g) => n.ParentId == g.Id)
            .Concat(GetNodesWithOffsets(nodes,
                x => x.Type == RoadNodeTypes.GroupNone,
                (n, g) => n.X != g.X && n.Y != g.Y &&
                          n.X >= g.X && n.X <= g.X + g.Width &&
                          n.Y >= g.Y && n.Y <= g.Y + g.Height))
            .ToList();
    }

    /// <summary>
    /// Picks the side whose edge line is nearest the child's center and gives the center's position
    /// along that side as a fraction of its length. Example: a parent at (0, 0) sized 200 by 100
    /// and a child centered at (200, 30) has right distance 0, so it returns Right with 0.3.
    /// Distances are to the full edge lines, so a center beyond a corner still maps to a side, with
    /// a fraction outside 0 to 1.
    /// </summary>
    private static (double percent, string align) GetAlignAndPercent(ExportNode node, ExportNode child)
    {
        var childCenterX = child.X + child.Width / 2;
        var childCenterY = child.Y + child.Height / 2;

        var topDistance = Math.Abs(childCenterY - node.Y);
        var bottomDistance = Math.Abs(childCenterY - (node.Y + node.Height));
        var leftDistance = Math.Abs(childCenterX - node.X);
        var rightDistance = Math.Abs(childCenterX - (node.X + node.Width));

        var closestSide = new Dictionary<string, double>
            {
                { PositionDictionary.Top, topDistance },
                { PositionDictionary.Bottom, bottomDistance },
                { PositionDictionary.Left, leftDistance },
                { PositionDictionary.Right, rightDistance }
            }
            .OrderBy(d => d.Value)
            .First();

        var percent = closestSide.Key switch
        {
            PositionDictionary.Top => (childCenterX - node.X) / node.Width,
            PositionDictionary.Bottom => (childCenterX - node.X) / node.Width,
            PositionDictionary.Left => (childCenterY - node.Y) / node.Height,
            PositionDictionary.Right => (childCenterY - node.Y) / node.Height,
            _ => throw new InvalidOperationException("Unexpected side")
        };

        return (percent, closestSide.Key);
    }

    /// <summary>
    /// Moves root-level empty pools so they keep their place relative to the main pool after it has
    /// been refitted: horizontally they follow the change in its width, vertically they keep their
    /// gap above its top or below its bottom, and their height stays the same.
    /// </summary>
    private static void RepositionEmptyPools(List<ExportNode> nodes, (double X, double Y, double Width, double Height) bpmnMainPoolBounds)
    {
        var mainPool = nodes
            .FirstOrDefault(n => n.ParentId == null &&
                                 (n.Type == PmmToolsBpmnNodeTypes.HorizontalRoad || n.Type == PmmToolsBpmnNodeTypes.VerticalRoad) &&
                                 n.Children is { Count: > 0 });

        // Without a main pool or with a zero original width there is no width ratio to use.
        if (mainPool == null || bpmnMainPoolBounds.Width == 0)
        {
            return;
        }

        var emptyPools = nodes.Where(n => n.Type == PmmToolsBpmnNodeTypes.EmptyPool && n.ParentId == null).ToList();

        if (emptyPools.Count == 0)
        {
            return;
        }

        // Example: an original main pool at X 0 and width 1000 refitted to X 50 and width 1500
        // gives 1.5, so a pool at X 200 moves to 50 + 200 * 1.5 = 350.
        var scale = mainPool.Width / bpmnMainPoolBounds.Width;
        // Holds the original Y + Height, the bottom edge of the main pool before refitting.
        var bpmnMainPoolRightEdge = bpmnMainPoolBounds.Y + bpmnMainPoolBounds.Height;
        var bpmnMainPoolMidY = bpmnMainPoolBounds.Y + bpmnMainPoolBounds.Height / 2;
        var poolRightEdgeBottom = mainPool.Y + mainPool.Height;

        foreach (var pool in emptyPools)
        {
            // Scale/translate X: keep the pool's X position relative to the main pool's left edge
            pool.X = mainPool.X + (pool.X - bpmnMainPoolBounds.X) * scale;

            // Scale width
            pool.Width = pool.Width * scale;

            // Determine if pool is above (before) or after (below) the main pool based on his center position
            if (pool.Y + pool.Height / 2 < bpmnMainPoolMidY)
            {
                // The gap between this pool's bottom and the main pool's original top is kept
                // above the new top.
                var offsetFromMainPoolTop = bpmnMainPoolBounds.Y - (pool.Y + pool.Height);
                pool.Y = mainPool.Y - offsetFromMainPoolTop - pool.Height;
            }
            else
            {
                // Example: original bottom 500 and new bottom 680; a pool at Y 560 was 60 below,
                // so it moves to 740.
                var offsetFromMainPoolBottom = pool.Y - bpmnMainPoolRightEdge;
                pool.Y = poolRightEdgeBottom + offsetFromMainPoolBottom;
            }
        }
    }

    /// <summary>
    /// Fits each root-level road, transaction, sub-process and event sub-process around the
    /// bounding box of the non-road descendants gathered by CalculateFrameSize. The frame starts 50
    /// plus a nesting offset left of and above the box and ends 75 beyond it on the right and
    /// bottom.
    /// </summary>
    [Obsolete("Use ScaleContainerNodes")]
    private static void AdjustRoadsSizes(List<ExportNode> nodes)
    {
        var nestedNodes = nodes
            .Where(x =>
                (x.Type == PmmToolsBpmnNodeTypes.HorizontalRoad ||
                 x.Type == PmmToolsBpmnNodeTypes.VerticalRoad ||
                 x.Type == BpmnNodeTypes.Transaction ||
                 x.Type == BpmnNodeTypes.SubProcess ||
                 x.Type == BpmnNodeTypes.EventSubProcess) &&
                x.ParentId == null);
        const int offset = 50;

        foreach (var roadNode in nestedNodes)
        {
            var groupNodes = roadNode.Children;
            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            var nestedContainersCount = 0;

            if (groupNodes.Count > 0)
            {
                // A direct road child counts as one nesting level; CalculateFrameSize adds one
                // more for each descendant that has children of its own.
                if (groupNodes.Any(x =>
                        x.Type == PmmToolsBpmnNodeTypes.HorizontalRoad || x.Type == PmmToolsBpmnNodeTypes.VerticalRoad))
                {
                    nestedContainersCount++;
                }

                foreach (var groupNode in groupNodes)
                {
                    if (groupNode.Type != PmmToolsBpmnNodeTypes.HorizontalRoad &&
                        groupNode.Type != PmmToolsBpmnNodeTypes.VerticalRoad)
                    {
                        minX = Math.Min(minX, groupNode.X);
                        minY = Math.Min(minY, groupNode.Y);
                        maxX = Math.Max(maxX, groupNode.X + groupNode.Width);
                        maxY = Math.Max(maxY, groupNode.Y + groupNode.Height);
                    }

                    CalculateFrameSize(groupNode, nodes, ref minX, ref minY, ref maxX, ref maxY,
                        ref nestedContainersCount);
                }

                // A horizontal road takes 20 per nesting level horizontally and 8 vertically,
                // every other type 8 and 20. Example: two levels in a horizontal road give offsets
                // 40 and 16.
                var horizontalOffset = nestedContainersCount *
                                       (roadNode.Type == PmmToolsBpmnNodeTypes.HorizontalRoad ? 20 : 8);
                var verticalOffset = nestedContainersCount *
                                     (roadNode.Type == PmmToolsBpmnNodeTypes.HorizontalRoad ? 8 : 20);

                roadNode.X = minX - horizontalOffset - offset;
                roadNode.Y = minY - verticalOffset - offset;
                roadNode.Width = maxX - roadNode.X + offset * 1.5;
                roadNode.Height = maxY - roadNode.Y + offset * 1.5;
            }
        }
    }

    /// <summary>
    /// Counts ParentId steps up to a root; for example C in B in A gives 2. The walk stops at a
    /// ParentId that matches no node, so that node gets the depth counted so far.
    /// </summary>
    private static int GetNodeDepth(List<ExportNode> nodes, string nodeId)
    {
        var depth = 0;
        var currentNode = nodes.FirstOrDefault(n => n.Id == nodeId);

        while (currentNode != null && currentNode.ParentId != null)
        {
            depth++;
            currentNode = nodes.FirstOrDefault(n => n.Id == currentNode.ParentId);
        }

        return depth;
    }

    /// <summary>
    /// Resizes each node to the notation's default, then spreads the shape centers by the average
    /// size change so resized shapes keep proportional spacing.
    /// </summary>
    private static void ScaleAllNodesAndCallouts(string notation, List<ExportNode> nodes, List<ExportCallout> callouts)
    {
        if (nodes.Count == 0 && callouts.Count == 0)
        {
            return;
        }

        var allShapes = new List<IShape>();
        allShapes.AddRange(nodes);
        allShapes.AddRange(callouts);

        // Original centers and sizes keyed by reference, so lookups do not depend on any equality
        // ExportNode may define.
        var centers = new Dictionary<IShape, ShapeRectangle>(ReferenceEqualityComparer.Instance);

        foreach (var shape in allShapes)
        {
            var centerX = shape.X + shape.Width / 2;
            var centerY = shape.Y + shape.Height / 2;

            centers[shape] = new ShapeRectangle(centerX, centerY, shape.Width, shape.Height);
        }

        try
        {
            foreach (var shape in allShapes)
            {
                if (shape is ExportNode node)
                {
                    var (defaultWidth, defaultHeight) =
                        DefaultShapeSettings.GetSize(notation, node.Type);

                    // Task elements only grow to at least the default size and keep a larger
                    // imported size; every other node gets exactly the default size. Callouts are
                    // not ExportNode and keep their size.
                    if (BpmnElements.TaskElements.Contains(node.Type))
                    {
                        if (defaultWidth > shape.Width)
                        {
                            shape.Width = defaultWidth;
                        }

                        if (defaultHeight > shape.Height)
                        {
                            shape.Height = defaultHeight;
                        }
                    }
                    else
                    {
                        shape.Width = defaultWidth;
                        shape.Height = defaultHeight;
                    }
                }
            }

            // Recentering on the original centers keeps each shape in place before the spreading
            // step.
            foreach (var shape in allShapes)
            {
                if (centers.TryGetValue(shape, out var center))
                {
                    shape.X = center.CenterX - shape.Width / 2;
                    shape.Y = center.CenterY - shape.Height / 2;
                }
            }

            // Averages the width change over all shapes, with callouts counting as 1. Example: one
            // node widened from 100 to 200 and one callout give (2 + 1) / 2 = 1.5.
            var horizontalFactor = allShapes.Average(e => e is ExportNode
                ? e.Width / centers[e].OriginalWidth
                : 1);
            var verticalFactor = allShapes.Average(e => e is ExportNode
                ? e.Height / centers[e].OriginalHeight
                : 1);

            // Every later shape is placed from the current center of each earlier one, and the
            // last placement wins. Shape 0 stays at its original center c0, and by induction each
            // shape j ends centered at c0 + (cj - c0) times the factors, so all original centers
            // are scaled about the first shape's center.
            for (var i = 0; i < allShapes.Count; i++)
            {
                for (var j = i + 1; j < allShapes.Count; j++)
                {
                    var node = allShapes[i];
                    var nestedNode = allShapes[j];
                    var deltaWidth = centers[nestedNode].CenterX - centers[node].CenterX;
                    var deltaHeight = centers[nestedNode].CenterY - centers[node].CenterY;
                    var translateX = deltaWidth * horizontalFactor;
                    var translateY = deltaHeight * verticalFactor;

                    nestedNode.X = node.X + node.Width / 2 + translateX - nestedNode.Width / 2;
                    nestedNode.Y = node.Y + node.Height / 2 + translateY - nestedNode.Height / 2;
                }
            }
        }
        catch (Exception e)
        {
            // The exception is written to the console and rethrown unchanged, so callers still
            // receive it.
            Console.WriteLine(e);
            throw;
        }
    }

    /// <summary>
    /// Refits container frames bottom-up around their already resized children using the margins
    /// measured before scaling, then shifts nested roads along one axis from their parent road.
    /// </summary>
    private static void ScaleContainerNodes(List<ExportNode> nodes, List<ContainerNodeWithOffsets> containers)
    {
        // Root-level containers only, GroupNone ones first because true sorts before false in a
        // descending order; nested containers are reached through the recursion.
        foreach (var parentNode in nodes.Where(x => BpmnElements.AllContainerElements.Contains(x.Type) && x.ParentId == null)
                     .OrderByDescending(x => x.Type == RoadNodeTypes.GroupNone))
        {
            CalculateFrameSize(parentNode, null);
        }

        foreach (var roadNode in nodes.Where(x => x.Type is PmmToolsBpmnNodeTypes.HorizontalRoad or PmmToolsBpmnNodeTypes.VerticalRoad &&
                                                  x.ParentId == null))
        {
            CompensateInnerRoadCoordinates(roadNode);
        }

        // Shadows the static CalculateFrameSize of the same name; a container missing from the
        // list or without children keeps its current frame.
        void CalculateFrameSize(ExportNode node, ExportNode? parent)
        {
            var container = containers.FirstOrDefault(g => g.Container.Id == node.Id);

            if (container is null || container.Nodes.Count == 0)
            {
                return;
            }

            // Child containers are fitted first so this frame encloses their final extent.
            foreach (var childContainer in container.Nodes.Where(x => BpmnElements.AllContainerElements.Contains(x.Type)))
            {
                CalculateFrameSize(childContainer, node);
            }

            var leftMost = container.Nodes.MinBy(n => n.X);
            var rightMost = container.Nodes.MaxBy(n => n.X + n.Width);
            var topMost = container.Nodes.MinBy(n => n.Y);
            var bottomMost = container.Nodes.MaxBy(n => n.Y + n.Height);

            if (leftMost != null && topMost != null && rightMost != null && bottomMost != null)
            {
                var roadHorizontalOffset = 0d;
                var roadVerticalOffset = 0d;

                // Inside a pool element the frame gains an extra inset on the left and top, 20 and
                // 8 under a horizontal road and 8 and 20 otherwise; adding the same amount to the
                // size keeps the right and bottom margins at their original values. Example:
                // children spanning X 100 to 300 with margins 40 and 60 under a horizontal road
                // give X 40 and width 320, so the right edge stays at 360.
                if (BpmnElements.PoolElements.Contains(parent?.Type))
                {
                    roadHorizontalOffset = parent?.Type == PmmToolsBpmnNodeTypes.HorizontalRoad ? 20 : 8;
                    roadVerticalOffset = parent?.Type == PmmToolsBpmnNodeTypes.HorizontalRoad ? 8 : 20;
                }

                node.X = leftMost.X - container.LeftOffset - roadHorizontalOffset;
                node.Y = topMost.Y - container.TopOffset - roadVerticalOffset;
                node.Width = rightMost.X + rightMost.Width - leftMost.X + container.LeftOffset + container.RightOffset + roadHorizontalOffset;
                node.Height = bottomMost.Y + bottomMost.Height - topMost.Y + container.TopOffset + container.BottomOffset + roadVerticalOffset;
            }
        }

        // Root roads get no coordinate and stay put. A nested horizontal road gets X set to the
        // passed value plus 20, a nested vertical road gets Y set to it plus 8; a parent passes
        // its X when it is a horizontal road and its Y otherwise. Children run after their parent
        // has moved, so they use its new position.
        void CompensateInnerRoadCoordinates(ExportNode node, double? newCord = null)
        {
            if (newCord.HasValue)
            {
                switch (node.Type)
                {
                    case PmmToolsBpmnNodeTypes.HorizontalRoad:
                        node.X = newCord.Value + 20;
                        break;
                    case PmmToolsBpmnNodeTypes.VerticalRoad:
                        node.Y = newCord.Value + 8;
                        break;
                }
            }

            foreach (var child in node.Children
                         .Where(x => x.Type is PmmToolsBpmnNodeTypes.HorizontalRoad or PmmToolsBpmnNodeTypes.VerticalRoad).ToList())
            {
                CompensateInnerRoadCoordinates(child,
                    node.Type == PmmToolsBpmnNodeTypes.HorizontalRoad
                    ? node.X
                    : node.Y);
            }
        }
    }

    /// <summary>
    /// For each frame that contains nested roads, lays out all of that frame's children inside it:
    /// horizontal roads take the full usable width and share the usable height in proportion to
    /// their heights, stacked downwards, while other children take the full usable height and share
    /// the width side by side.
    /// </summary>
    [Obsolete("Use ScaleContainerNodes")]
    private static void RecalculateCoordinateAndSizeInnerRoads(List<ExportNode> nodes,
        bool toAbsoluteCoordinates = false)
    {
        var roadIds = nodes
            .Where(x =>
                (x.Type == PmmToolsBpmnNodeTypes.HorizontalRoad || x.Type == PmmToolsBpmnNodeTypes.VerticalRoad) &&
                x.ParentId != null)
            .Select(x => x.ParentId)
            .Distinct();
        var roadFullWidth = 0d;
        var roadFullHeight = 0d;

        foreach (var roadNodeId in roadIds)
        {
            var groupNodes = nodes
                .Where(x => x.ParentId != null && x.ParentId == roadNodeId)
                .ToList();
            var groupNodesSumWidth = groupNodes.Sum(x => x.Width);
            var groupNodesSumHeight = groupNodes.Sum(x => x.Height);

            foreach (var groupNode in groupNodes)
            {
                var horizontalOffset = 0;
                var verticalOffset = 0;
                var frameNode = nodes.FirstOrDefault(x => x.Id == groupNode.ParentId);

                if (frameNode != null)
                {
                    // The inset is 20 along X for a horizontal frame, 20 along Y for a vertical
                    // one and 8 otherwise, and 2 more is kept free. Example: a frame 408 high with
                    // inset 8 leaves 398; horizontal roads 100 and 300 high (sum 400) become 99.5
                    // and 298.5, the second starting at Y 8 + 99.5.
                    horizontalOffset = frameNode.Type == PmmToolsBpmnNodeTypes.HorizontalRoad ? 20 : 8;
                    verticalOffset = frameNode.Type == PmmToolsBpmnNodeTypes.VerticalRoad ? 20 : 8;

                    var maxFrameWidth = frameNode.Width - horizontalOffset - 2;
                    var maxFrameHeight = frameNode.Height - verticalOffset - 2;

                    // The running totals restart with the first child of each frame.
                    if (groupNodes.IndexOf(groupNode) == 0)
                    {
                        roadFullWidth = 0;
                        roadFullHeight = 0;
                    }

                    var widthScaled = maxFrameWidth / groupNodesSumWidth;
                    var heightScaled = maxFrameHeight / groupNodesSumHeight;
                    var newGroupWidth = groupNode.Type == PmmToolsBpmnNodeTypes.HorizontalRoad
                        ? maxFrameWidth
                        : widthScaled * groupNode.Width;
                    var newGroupHeight = groupNode.Type == PmmToolsBpmnNodeTypes.HorizontalRoad
                        ? heightScaled * groupNode.Height
                        : maxFrameHeight;
                    var prevRoadFullWidth = roadFullWidth;
                    var prevRoadFullHeight = roadFullHeight;

                    roadFullWidth += groupNode.Type == PmmToolsBpmnNodeTypes.HorizontalRoad ? 0 : newGroupWidth;
                    roadFullHeight += groupNode.Type == PmmToolsBpmnNodeTypes.HorizontalRoad ? newGroupHeight : 0;

                    // Positions are relative to the frame unless toAbsoluteCoordinates is set.
                    if (toAbsoluteCoordinates)
                    {
                        groupNode.X = frameNode.X + horizontalOffset + prevRoadFullWidth;
                        groupNode.Y = frameNode.Y + verticalOffset + prevRoadFullHeight;
                    }
                    else
                    {
                        groupNode.X = horizontalOffset + prevRoadFullWidth;
                        groupNode.Y = verticalOffset + prevRoadFullHeight;
                    }

                    // A NaN size, which can arise when the children's sizes sum to zero, becomes
                    // 1.
                    groupNode.Width = double.IsNaN(newGroupWidth) ? 1 : newGroupWidth;
                    groupNode.Height = double.IsNaN(newGroupHeight) ? 1 : newGroupHeight;
                }
            }
        }
    }

    /// <summary>
    /// Expands a collapsed sub-process so that it encloses all of its children
    /// with the given offset on every side.
    /// </summary>
    public static void ScaleCollapsedSubProcessToExpanded(ExportNode collapsedSubProcess, double offset = 30)
    {
        // Works from the Children list; with none the node keeps its frame. Example: children
        // spanning X 100 to 400 with the default offset 30 give X 70 and width 360.
        if (collapsedSubProcess.Children.Count == 0)
        {
            return;
        }

        var leftMost = collapsedSubProcess.Children.MinBy(n => n.X);
        var rightMost = collapsedSubProcess.Children.MaxBy(n => n.X + n.Width);
        var topMost = collapsedSubProcess.Children.MinBy(n => n.Y);
        var bottomMost = collapsedSubProcess.Children.MaxBy(n => n.Y + n.Height);

        if (leftMost != null && rightMost != null && topMost != null && bottomMost != null)
        {
            collapsedSubProcess.X = leftMost.X - offset;
            collapsedSubProcess.Y = topMost.Y - offset;
            collapsedSubProcess.Width = rightMost.X + rightMost.Width - leftMost.X + offset * 2;
            collapsedSubProcess.Height = bottomMost.Y + bottomMost.Height - topMost.Y + offset * 2;
        }
    }

    /// <summary>
    /// Grows the bounds passed by reference to cover every non-road descendant of parentNode, found
    /// through the Children of the node in allNodes with the same Id, and counts each descendant
    /// that has children as one more nesting level.
    /// </summary>
    internal static void CalculateFrameSize(ExportNode parentNode, List<ExportNode> allNodes, ref double minX, ref double minY,
        ref double maxX, ref double maxY, ref int nestedContainersCount)
    {
        var children = allNodes.FirstOrDefault(n => n.Id == parentNode.Id)?.Children;

        // An empty road still reserves room from its top-left corner: 800 by 400 for a horizontal
        // road and 400 by 800 for a vertical one. A null Children list skips this block.
        if (children?.Count == 0)
        {
            if (parentNode.Type == PmmToolsBpmnNodeTypes.HorizontalRoad)
            {
                minX = Math.Min(minX, parentNode.X);
                minY = Math.Min(minY, parentNode.Y);
                maxX = Math.Max(maxX, parentNode.X + 800);
                maxY = Math.Max(maxY, parentNode.Y + 400);
            }
            else if (parentNode.Type == PmmToolsBpmnNodeTypes.VerticalRoad)
            {
                minX = Math.Min(minX, parentNode.X);
                minY = Math.Min(minY, parentNode.Y);
                maxX = Math.Max(maxX, parentNode.X + 400);
                maxY = Math.Max(maxY, parentNode.Y + 800);
            }
        }

        foreach (var node in children)
        {
            if (node.Type != PmmToolsBpmnNodeTypes.HorizontalRoad && node.Type != PmmToolsBpmnNodeTypes.VerticalRoad)
            {
                minX = Math.Min(minX, node.X);
                minY = Math.Min(minY, node.Y);
                maxX = Math.Max(maxX, node.X + node.Width);
                maxY = Math.Max(maxY, node.Y + node.Height);
            }

            // Whether a child has children is decided by ParentId across allNodes, although the
            // recursion then walks Children.
            if (allNodes.Any(n => n.ParentId == node.Id))
            {
                nestedContainersCount++;
                CalculateFrameSize(node, allNodes, ref minX, ref minY, ref maxX, ref maxY,
                    ref nestedContainersCount);
            }
        }
    }
}

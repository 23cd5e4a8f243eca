/*
 * Computes X, Y, width and height for the nodes of a LayoutGraph in place. Top-level pools are
 * stacked vertically, the contents of each lane or lane-less pool are arranged in a left-to-right
 * layered grid, remaining ungrouped nodes go to the right, and artifacts are placed near the node
 * they are linked to. ApplyLayout drives the pass and threads one shared set of handled node ids
 * through LayoutPoolWithLanes and LayoutNodeSet, so later stages pick up only nodes no earlier
 * stage has placed. LayoutNodeSet returns coordinates relative to its own origin together with the
 * set's extent, and each caller then adds margins and its container's position. Artifacts are
 * placed only after the flow nodes have their positions, because the collision checks read those
 * positions; container fitting and BpmnBoundaryEventPositioner.Position come last.
 */
using WelveLia.Infrastructure.Ai.Models.Layout;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveLia.Infrastructure.Ai.Services.Layout
{
    /// <summary>
    /// Holds no instance fields, only constants. ApplyLayout overwrites geometry and the Layer,
    /// PositionInLayer and RecursiveLayoutApplied fields on the graph it is given.
    /// </summary>
    public class BpmnGridLayoutEngine
    {
        /// <summary>
        /// Nodes whose BpmnElementType matches this text, ignoring case, are treated as pools, or
        /// as lanes when they also carry a GroupId.
        /// </summary>
        private static readonly string PoolType = "horizontalRoad";

        /// <summary>
        /// Gap between layer columns in LayoutNodeSet; a column's x is the layer number times
        /// (widest node + this gap).
        /// </summary>
        private const double HorizontalSpacing = 60.0;
        /// <summary>
        /// Gap between grid rows in LayoutNodeSet, between stacked pools, and between nodes in the
        /// leftover column of ApplyLayout.
        /// </summary>
        private const double VerticalSpacing = 120.0;

        /// <summary>
        /// Together with the two inner offsets, sets the border of a pool without lanes: its
        /// content is pushed 100 right and 60 down, and the pool grows by 140 in width and 100 in
        /// height.
        /// </summary>
        private const double PoolPadding = 40.0;
        private const double InnerPoolOffsetX = 60.0;
        private const double InnerPoolOffsetY = 20.0;
        /// <summary>
        /// Left edge of every pool, and the top of the first pool, of the ungrouped-node block and
        /// of the leftover column.
        /// </summary>
        private const double OuterMargin = 40.0;
        /// <summary>
        /// Vertical gap between an anchor's bottom and the artifacts placed below it. It is also
        /// part of the search step in StackArtifactsBelow and of the extra row gap in
        /// LayoutNodeSet.
        /// </summary>
        private const double ArtifactOffset = 60.0;
        /// <summary>
        /// Extra vertical spacing between artifacts with no linked node, which are stacked in a
        /// column to the right of everything else.
        /// </summary>
        private const double ArtifactStep = 90.0;
        /// <summary>
        /// Padding passed to every Intersects call for artifacts, so a placed artifact keeps at
        /// least this distance from other boxes.
        /// </summary>
        private const double ArtifactClearance = 30.0;

        /// <summary>
        /// Lower bounds for lane size: an empty lane is exactly 150 high, and the width shared by
        /// all lanes of a pool is never below 500.
        /// </summary>
        private const double MinLaneHeight = 150.0;
        private const double MinLaneWidth = 500.0;
        private const double LanePadding = 30.0;
        private const double PoolLabelWidth = 30.0;
        /// <summary>
        /// Horizontal gap between artifacts that share a row under their anchor, and the margin
        /// added to each cell of the FindNearestFreeSpot grid.
        /// </summary>
        private const double ArtifactRowGap = 20.0;
        /// <summary>
        /// StackArtifactsBelow tries rings 0 to 5 straight below the anchor, while
        /// FindNearestFreeSpot searches rings 0 to 6 inclusive.
        /// </summary>
        private const int ArtifactSearchRings = 6;

        /// <summary>
        /// A lane is a pool-typed node with a non-empty GroupId. IsTopLevelPool is its complement
        /// among pool-typed nodes, so each pool-typed node is exactly one of the two.
        /// </summary>
        private static bool IsLane(LayoutNode node)
        {
            return node.BpmnElementType.Equals(PoolType, StringComparison.OrdinalIgnoreCase)
                   && !string.IsNullOrEmpty(node.GroupId);
        }

        private static bool IsTopLevelPool(LayoutNode node)
        {
            return node.BpmnElementType.Equals(PoolType, StringComparison.OrdinalIgnoreCase)
                   && string.IsNullOrEmpty(node.GroupId);
        }

        /// <summary>
        /// Runs the stages in a fixed order: pools, ungrouped nodes, leftover nodes, artifacts,
        /// pool growth, container fitting, then boundary positioning. Each stage reads coordinates
        /// written by the earlier ones, so reordering them changes the result.
        /// </summary>
        public void ApplyLayout(LayoutGraph graph)
        {
            // Ids of nodes already placed. LayoutNodeSet adds to it, and the ungrouped and
            // leftover passes below skip anything in it.
            var handled = new HashSet<string>();

            // Ordering by incoming Y keeps the pools' existing top-to-bottom order in the stacked
            // result.
            var pools = graph.Nodes
                .Where(IsTopLevelPool)
                .OrderBy(n => n.Y)
                .ToList();

            // Pools are stacked vertically at a fixed horizontal offset.
            // This avoids introducing spurious collisions between two side-by-side rows.
            var nextX = OuterMargin;
            var nextY = OuterMargin;
            // maxPoolWidth becomes the common width of all pools after the loop.
            var maxPoolWidth = 0.0;
            foreach (var pool in pools)
            {
                var lanes = pool.Children
                    .Where(IsLane)
                    .OrderBy(n => n.Y)
                    .ToList();

                // A pool with lanes hands the per-lane layout to LayoutPoolWithLanes. Otherwise
                // all non-lane, non-artifact descendants are laid out as one set starting at 0,0
                // and then moved inward by the padding.
                if (lanes.Count > 0)
                {
                    LayoutPoolWithLanes(pool, lanes, graph, handled);
                }
                else
                {
                    // GetDescendants includes nested children too. LayoutNodeSet takes children of
                    // non-pool containers back out and lays them out inside their container.
                    var nonLaneChildren = GetDescendants(pool).Where(n => !IsLane(n) && !n.IsArtifact).ToList();
                    var dims = LayoutNodeSet(nonLaneChildren, graph, handled);
                    // Example: content 400 by 200 gives a pool of 540 by 300.
                    pool.Width = (float)(dims.Width + PoolPadding * 2 + InnerPoolOffsetX);
                    pool.Height = (float)(dims.Height + PoolPadding * 2 + InnerPoolOffsetY);
                    foreach (var child in nonLaneChildren)
                    {
                        child.X += PoolPadding + InnerPoolOffsetX;
                        child.Y += PoolPadding + InnerPoolOffsetY;
                    }
                }

                // Node coordinates computed so far are relative to the pool, so the next loop adds
                // the pool's final position to every descendant, lanes included.
                pool.X = OuterMargin;
                pool.Y = nextY;

                foreach (var descendant in GetDescendants(pool))
                {
                    descendant.X += pool.X;
                    descendant.Y += pool.Y;
                }
                
                maxPoolWidth = Math.Max(maxPoolWidth, pool.Width);
                // Each following pool starts VerticalSpacing below the previous one. nextX ends as
                // the right edge of the widest pool and anchors everything placed to its right.
                nextY += pool.Height + VerticalSpacing;
                nextX = Math.Max(nextX, pool.X + pool.Width);
            }

            // Widths are equalised only after the loop, so lanes keep their own width and content
            // is not re-centred; only the pool outlines become equally wide.
            foreach (var p in pools)
            {
                p.Width = (float)maxPoolWidth;
                p.X = OuterMargin;
            }

            // Ungrouped flow nodes are those with no GroupId, not a pool, artifact or dummy, and
            // not already placed inside a pool. If none remain, this block is skipped and nextX
            // stays at the pools' right edge.
            var loneNodes = graph.Nodes
                .Where(n => !n.IsDummy
                            && !n.BpmnElementType.Equals(PoolType, StringComparison.OrdinalIgnoreCase)
                            && !n.IsArtifact
                            && string.IsNullOrEmpty(n.GroupId)
                            && !handled.Contains(n.Id))
                .ToList();

            if (loneNodes.Count > 0)
            {
                // These nodes are laid out together as one set, then moved as a block 60 to the
                // right of the pools and down to OuterMargin.
                var loneDims = LayoutNodeSet(loneNodes, graph, handled);
                var loneX = nextX + 60.0;
                var loneY = OuterMargin;
                foreach (var node in loneNodes)
                {
                    node.X += loneX;
                    node.Y += loneY;
                }

                // Children of containers were laid out relative to their container.
                // After the outer offset shift, recursively move those children too.
                foreach (var container in loneNodes.Where(n => n.IsContainer))
                {
                    var childOffset = container;
                    foreach (var child in GetDescendants(childOffset).Where(c => !c.IsBorderAttached))
                    {
                        child.X += childOffset.X;
                        child.Y += childOffset.Y;
                    }
                }

                // The right edge of this block becomes the start of the leftover column.
                nextX = Math.Max(nextX, loneX + loneDims.Width);
            }

            // Keeps every non-dummy, non-pool, non-border-attached, non-artifact node that no
            // earlier stage placed, such as a node whose GroupId puts it outside the ungrouped
            // pass while it sits under no top-level pool.
            var unboundArtifacts = graph.Nodes
                .Where(n => !n.IsDummy
                            && !n.BpmnElementType.Equals(PoolType, StringComparison.OrdinalIgnoreCase)
                            && !n.IsBorderAttached
                            && !n.IsArtifact
                            && !handled.Contains(n.Id))
                .ToList();

            if (unboundArtifacts.Count > 0)
            {
                var artifactRowX = nextX + 60.0;
                var artifactRowY = OuterMargin;

                // These nodes are stacked in one column 60 to the right of everything so far,
                // starting at OuterMargin with VerticalSpacing between them. Their earlier
                // coordinates are overwritten, not offset.
                foreach (var artifact in unboundArtifacts)
                {
                    artifact.X = artifactRowX;
                    artifact.Y = artifactRowY;
                    artifactRowY += artifact.Height + VerticalSpacing;
                }

                // The widest node in the column sets the new right edge.
                nextX = Math.Max(nextX, artifactRowX + unboundArtifacts.Max(n => n.Width));
            }

            // ExpandPoolsForArtifacts has to follow ArrangeArtifacts, because it grows pools
            // around the artifact positions written there.
            ArrangeArtifacts(graph, nextX + 60); // startX for artifact placement (right of pools)
            ExpandPoolsForArtifacts(graph);
            AdjustContainers(graph);

            BpmnBoundaryEventPositioner.Position(graph);
        }

        /// <summary>
        /// Lays out each lane's descendants on their own, gives all lanes one common width, stacks
        /// the lanes top to bottom with no gap, and sizes the pool to enclose them. Every position
        /// written here is relative to the pool's top-left corner; ApplyLayout adds the pool
        /// position afterwards.
        /// </summary>
        private static void LayoutPoolWithLanes(
            LayoutNode pool,
            List<LayoutNode> lanes,
            LayoutGraph graph,
            HashSet<string> handled)
        {
            var maxLaneContentWidth = 0.0;
            var laneData = new List<(LayoutNode Lane, List<LayoutNode> Nodes, LayoutDimensions Dims)>();

            foreach (var lane in lanes)
            {
                // Border-attached and artifact nodes are excluded here; ArrangeArtifacts places
                // artifacts later.
                var nodes = GetDescendants(lane)
                    .Where(n => !IsLane(n) && !n.IsBorderAttached && !n.IsArtifact)
                    .ToList();

                handled.Add(lane.Id);

                if (nodes.Count > 0)
                {
                    var dims = LayoutNodeSet(nodes, graph, handled);
                    laneData.Add((lane, nodes, dims));
                    maxLaneContentWidth = Math.Max(maxLaneContentWidth, dims.Width);
                }
                else
                {
                    // An empty lane still gets an entry, so it is drawn at the minimum height.
                    laneData.Add((lane, nodes, new LayoutDimensions(0, 0)));
                }
            }

            const double labelSideMargin = 30.0;
            const double laneContentMargin = 30.0;

            // Example: lanes with content widths 300 and 700 share the width max(700 + 60, 500) =
            // 760, and the pool becomes 790 wide.
            var laneWidth = Math.Max(maxLaneContentWidth + laneContentMargin * 2.0, MinLaneWidth);

            var currentY = 0.0;

            foreach (var (lane, nodes, dims) in laneData)
            {
                // Content height plus 30 above and 30 below, never less than MinLaneHeight.
                // Example: content 40 high gives max(100, 150) = 150, and content 200 high gives
                // 260.
                var laneHeight = Math.Max(
                    dims.Height > 0 ? dims.Height + laneContentMargin * 2.0 : MinLaneHeight,
                    MinLaneHeight);

                // Lanes sit 30 right of the pool edge, leaving a strip on the left. Their nodes
                // are moved another 30 inside, so content starts at x = 60 plus its laid-out x.
                lane.X = labelSideMargin;
                lane.Y = currentY;
                lane.Width = (float)laneWidth;
                lane.Height = (float)laneHeight;

                foreach (var node in nodes)
                {
                    node.X += lane.X + labelSideMargin;
                    node.Y += lane.Y + laneContentMargin;
                }

                // Lanes are stacked without gaps, so the pool height is the sum of the lane
                // heights.
                currentY += laneHeight;
            }

            pool.Width = (float)(laneWidth + labelSideMargin);
            pool.Height = (float)currentY;
        }

        /// <summary>
        /// Assigns each node a column (Layer) by the longest path along sequence edges and a row
        /// (PositionInLayer), then turns both into coordinates starting at 0,0 and returns the
        /// width and height used. Children of non-pool containers are laid out recursively first
        /// and taken out of this set, so the container moves through the grid as one sized block.
        /// Every node positioned here is added to handled.
        /// </summary>
        private static LayoutDimensions LayoutNodeSet(
            IEnumerable<LayoutNode> nodes,
            LayoutGraph graph,
            HashSet<string> handled)
        {
            // Distinct drops repeated entries, so a node listed twice gets only one grid cell.
            var nodeList = nodes
                .Where(n => !n.IsDummy && !n.IsBorderAttached && !n.IsArtifact)
                .Distinct()
                .ToList();

            // Empty input returns zero size, so callers end up adding only their margins.
            if (nodeList.Count == 0)
            {
                return new LayoutDimensions(0, 0);
            }

            // ToList takes a snapshot of the containers because nodeList is modified inside the
            // loop.
            foreach (var container in nodeList
                         .Where(n => n.IsContainer && !n.BpmnElementType.Equals(PoolType, StringComparison.OrdinalIgnoreCase))
                         .ToList())
            {
                var innerChildren = container.Children
                    .Where(c => !c.IsBorderAttached)
                    .ToList();

                if (innerChildren.Count == 0)
                {
                    continue;
                }

                // Inner children are removed, matched by Id, so they take no grid cell at this
                // level.
                nodeList.RemoveAll(n => innerChildren.Any(c => c.Id == n.Id));

                // The recursion returns inner coordinates from 0,0. The 30 shift and the +60 size
                // leave a 30 border on each side; for example, inner content 200 by 100 makes the
                // container 260 by 160.
                var innerDims = LayoutNodeSet(innerChildren, graph, handled);

                foreach (var child in innerChildren)
                {
                    child.X += 30;
                    child.Y += 30;
                }

                container.Width = (float)(innerDims.Width + 60);
                container.Height = (float)(innerDims.Height + 60);
                // This flag makes AdjustContainers skip the container, so its size is not
                // recomputed later.
                container.RecursiveLayoutApplied = true;
            }

            // Only edges with both ends in this set that are not dummy, feedback or association
            // edges drive the layering. Feedback and artifact links therefore never push nodes
            // into later columns.
            var nodeIds = new HashSet<string>(nodeList.Select(n => n.Id));
            var edges = graph.Edges
                .Where(e => !e.Source.IsDummy
                            && !e.Target.IsDummy
                            && !e.IsFeedback
                            && e.Type != EdgeType.Association
                            )
                .Where(e => nodeIds.Contains(e.Source.Id) && nodeIds.Contains(e.Target.Id))
                .ToList();

            // Counts incoming sequence edges within the set; the count drops each time a source is
            // dequeued.
            var indegree = nodeList.ToDictionary(n => n.Id, _ => 0);
            foreach (var edge in edges)
            {
                indegree[edge.Target.Id]++;
            }

            var queue = new Queue<LayoutNode>();
            // Seeds are the nodes with no incoming edge. Nodes whose Type is the default value
            // come first, then the rest by Label, which fixes the seeds' starting rows.
            foreach (var node in nodeList.OrderBy(n => n.Type != default ? 1 : 0).ThenBy(n => indegree[n.Id]).ThenBy(n => n.Label))
            {
                if (indegree[node.Id] == 0)
                {
                    queue.Enqueue(node);
                }
            }

            // When every node has an incoming edge, as when the set is made of cycles only, one
            // start node chosen by the same ordering opens the walk.
            if (queue.Count == 0)
            {
                var start = nodeList.OrderBy(n => n.Type != default ? 1 : 0).ThenBy(n => n.Label).First();
                queue.Enqueue(start);
            }

            // layerByNode holds each node's tentative column, which only grows as more
            // predecessors are processed. nodesByLayer lists the nodes of each column in the order
            // their rows were given.
            var layerByNode = new Dictionary<string, int>();
            var nodesByLayer = new Dictionary<int, List<LayoutNode>>();
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                handled.Add(node.Id);

                // A seed has no entry yet and lands in column 0.
                var currentLayer = layerByNode.TryGetValue(node.Id, out var existing) ? existing : 0;
                layerByNode[node.Id] = currentLayer;

                if (!nodesByLayer.ContainsKey(currentLayer))
                {
                    nodesByLayer[currentLayer] = new List<LayoutNode>();
                }

                // The Contains check stops a node that is dequeued again from taking a second slot
                // in the same column.
                if (!nodesByLayer[currentLayer].Contains(node))
                {
                    node.Layer = currentLayer;

                    // A node that continues a simple chain inherits its predecessor's row, so
                    // straight sequences stay on one line; otherwise it takes the next free row of
                    // its column. A simple chain means its only predecessor in the previous column
                    // has one outgoing edge and the node has one incoming edge.
                    var layerPredecessors = nodeList
                        .Where(n => edges.Any(e => e.Source.Id == n.Id && e.Target.Id == node.Id)
                                    && layerByNode.TryGetValue(n.Id, out var l)
                                    && l == currentLayer - 1)
                        .ToList();
                    var singlePred = layerPredecessors.Count == 1 ? layerPredecessors[0] : null;
                    var predIsSimpleChain = singlePred != null
                        && edges.Count(e => e.Source.Id == singlePred.Id) == 1
                        && edges.Count(e => e.Target.Id == node.Id) == 1;
                    node.PositionInLayer = predIsSimpleChain ? singlePred!.PositionInLayer : nodesByLayer[currentLayer].Count;
                    nodesByLayer[currentLayer].Add(node);
                }

                foreach (var outgoing in edges.Where(e => e.Source.Id == node.Id))
                {
                    var target = outgoing.Target;
                    // Taking the maximum puts each target one column after its deepest processed
                    // predecessor. Example: with A→B, A→C and C→B, B ends in column 2, not 1.
                    var targetLayer = currentLayer + 1;

                    if (layerByNode.TryGetValue(target.Id, out var existingTargetLayer))
                    {
                        layerByNode[target.Id] = Math.Max(existingTargetLayer, targetLayer);
                    }
                    else
                    {
                        layerByNode[target.Id] = targetLayer;
                    }

                    // Clamping at 0 keeps the count from going negative. A target is enqueued once
                    // its last counted incoming edge has been processed.
                    indegree[target.Id] = Math.Max(0, indegree[target.Id] - 1);
                    if (indegree[target.Id] == 0)
                    {
                        queue.Enqueue(target);
                    }
                }
            }

            // Nodes never reached, in list order, each get a new column after the last one.
            // Example: a seed S with no edges plus a separate cycle C↔D puts S in column 0, C in 1
            // and D in 2.
            var maxLayer = nodesByLayer.Count == 0 ? 0 : nodesByLayer.Keys.Max();
            foreach (var node in nodeList.Where(n => !handled.Contains(n.Id)))
            {
                var newLayer = ++maxLayer;
                if (!nodesByLayer.ContainsKey(newLayer))
                {
                    nodesByLayer[newLayer] = new List<LayoutNode>();
                }

                node.Layer = newLayer;
                node.PositionInLayer = nodesByLayer[newLayer].Count;
                nodesByLayer[newLayer].Add(node);
                handled.Add(node.Id);
            }

            // Rows are then renumbered column by column; the loop after this call re-applies
            // inherited rows for straight chains on top of that result.
            ReassignRowsByBranchDepth(nodesByLayer, layerByNode, edges, nodeList);

            foreach (var kvp in nodesByLayer.OrderBy(x => x.Key))
            {
                var layer = kvp.Key;
                if (layer == 0)
                {
                    continue;
                }

                var eligiblePrev = layer - 1;
                var siblings = kvp.Value;
                foreach (var node in siblings)
                {
                    // Applies the same simple-chain rule again, column by column from left to
                    // right, so inherited rows propagate along a whole chain after
                    // ReassignRowsByBranchDepth.
                    var parents = nodeList
                        .Where(n => edges.Any(e => e.Source.Id == n.Id && e.Target.Id == node.Id)
                                    && layerByNode.TryGetValue(n.Id, out var l)
                                    && l == eligiblePrev)
                        .ToList();
                    var singlePred = parents.Count == 1 ? parents[0] : null;
                    var chainsFlow = singlePred != null
                        && edges.Count(e => e.Source.Id == singlePred.Id) == 1
                        && edges.Count(e => e.Target.Id == node.Id) == 1;
                    if (chainsFlow && singlePred != null)
                    {
                        node.PositionInLayer = singlePred.PositionInLayer;
                    }
                }
            }

            // Every column uses the widest node's width, so columns are evenly spaced whatever
            // their contents.
            var maxWidth = nodeList.Max(n => n.Width);
            // Each row's height is the tallest node found in that row across all columns.
            var layoutRows = new Dictionary<int, double>();
            foreach (var layer in nodesByLayer.Values)
            {
                foreach (var node in layer)
                {
                    if (!layoutRows.TryGetValue(node.PositionInLayer, out var height) || node.Height > height)
                    {
                        layoutRows[node.PositionInLayer] = node.Height;
                    }
                }
            }

            if (layoutRows.Count == 0)
            {
                layoutRows[0] = nodeList.Max(n => n.Height);
            }

            // Rows holding nodes with associated artifacts get extra space below them, leaving
            // room for artifacts placed under their anchor.
            var artifactExtents = new Dictionary<int, double>();
            var layoutNodes = nodesByLayer.Values.SelectMany(v => v).ToList();
            foreach (var rowIndex in layoutRows.Keys)
            {
                var rowArtifacts = layoutNodes
                    .Where(n => n.PositionInLayer == rowIndex && n.ArtifactAssociationCount > 0)
                    .ToList();

                if (rowArtifacts.Count == 0)
                {
                    artifactExtents[rowIndex] = 0;
                    continue;
                }

                var rowArtifactWidth = 0d;
                foreach (var node in rowArtifacts)
                {
                    var associatedArtifacts = graph.Edges
                        .Where(e => (e.Source.Id == node.Id || e.Target.Id == node.Id)
                                    && e.Type == EdgeType.Association)
                        .Select(e => e.Source.Id == node.Id ? e.Target : e.Source)
                        .Where(n => n.IsArtifact)
                        .ToList();

                    foreach (var artifact in associatedArtifacts)
                    {
                        // The tallest associated artifact's Height sets the extra gap for the row.
                        rowArtifactWidth = Math.Max(rowArtifactWidth, artifact.Height);
                    }
                }

                // The extra gap is ArtifactOffset + artifact height + ArtifactClearance minus the
                // normal VerticalSpacing, never negative. Example: an 80-high artifact needs 60 +
                // 80 + 30 = 170, so 50 is added; a 30-high one needs 120 and adds nothing.
                artifactExtents[rowIndex] = rowArtifactWidth > 0
                    ? Math.Max(0, (ArtifactOffset + rowArtifactWidth + ArtifactClearance) - VerticalSpacing)
                    : 0;
            }

            // Row tops accumulate in row-index order. Example: rows 80 and 60 high without
            // artifacts start at 0 and 200, and the total height is 380 - 120 = 260.
            var orderedRows = layoutRows.Keys.OrderBy(r => r).ToList();
            var rowTopPositions = new Dictionary<int, double>();
            var runningTop = 0d;
            foreach (var rowIndex in orderedRows)
            {
                rowTopPositions[rowIndex] = runningTop;
                var rowHeight = layoutRows[rowIndex];
                var artifactHeight = artifactExtents[rowIndex];
                runningTop += rowHeight + VerticalSpacing + artifactHeight;
            }

            var maxGroupWidth = 0.0;
            var totalHeight = runningTop - VerticalSpacing;

            foreach (var kvp in nodesByLayer.OrderBy(x => x.Key))
            {
                var layer = kvp.Key;
                var layerNodes = kvp.Value;
                // Example: with a widest node of 100, column 2 starts at x = 2 × 160 = 320.
                var x = layer * (maxWidth + HorizontalSpacing);

                foreach (var node in layerNodes)
                {
                    var row = node.PositionInLayer;
                    // A row missing from the table falls back to top 0 and the node's own height.
                    if (!rowTopPositions.TryGetValue(row, out var rowTop))
                    {
                        rowTop = 0;
                        rowTopPositions[row] = rowTop;
                        layoutRows[row] = node.Height;
                    }

                    var rowHeight = layoutRows[row];
                    // Nodes shorter than their row are centred vertically within it.
                    var yOffset = rowTop + (rowHeight - node.Height) / 2.0;

                    node.X = x;
                    node.Y = yOffset;
                }

                // The width ends at the right edge of the last column, measured with the widest
                // node.
                maxGroupWidth = Math.Max(maxGroupWidth, (x + maxWidth));
            }

            // Join gateways are moved vertically to the mean centre of their sources; these are
            // nodes whose type contains "gateway" and that have at least two incoming edges.
            // Example: sources centred at 40 and 240 put a 50-high gateway at Y = 115.
            foreach (var node in nodeList)
            {
                if (node.BpmnElementType != null
                    && node.BpmnElementType.Contains("gateway", StringComparison.OrdinalIgnoreCase))
                {
                    var incoming = edges.Where(e => e.Target.Id == node.Id).ToList();
                    if (incoming.Count >= 2)
                    {
                        var avgSourceY = incoming.Average(e => e.Source.Y + e.Source.Height / 2.0);
                        node.Y = avgSourceY - node.Height / 2.0;
                    }
                }
            }

            // After a join gateway with exactly one outgoing edge, the next node is aligned to the
            // gateway's centre line. So is each node of the straight chain beyond it, as long as
            // every node has one outgoing edge and every target has one incoming edge; the walk
            // stops at the first split or merge.
            foreach (var node in nodeList)
            {
                if (node.BpmnElementType != null
                    && node.BpmnElementType.Contains("gateway", StringComparison.OrdinalIgnoreCase)
                    && edges.Count(e => e.Target.Id == node.Id) >= 2)
                {
                    var outgoing = edges.Where(e => e.Source.Id == node.Id).ToList();
                    if (outgoing.Count == 1)
                    {
                        var gatewayCenterY = node.Y + node.Height / 2.0;
                        var current = outgoing[0].Target;
                        current.Y = gatewayCenterY - current.Height / 2.0;

                        while (true)
                        {
                            var next = edges.Where(e => e.Source.Id == current.Id).ToList();
                            if (next.Count != 1)
                            {
                                break;
                            }

                            var target = next[0].Target;
                            if (edges.Count(e => e.Target.Id == target.Id) != 1)
                            {
                                break;
                            }

                            target.Y = gatewayCenterY - target.Height / 2.0;
                            current = target;
                        }
                    }
                }
            }

            // The returned coordinates are relative to this set's own origin; callers add their
            // offsets.
            return new LayoutDimensions(maxGroupWidth, totalHeight);
        }

        /// <summary>
        /// Returns the memoised length of the longest outgoing path from a node within the set.
        /// Example: A→B→C gives C = 0, B = 1 and A = 2.
        /// </summary>
        private static int GetBranchDepth(
            string nodeId,
            List<LayoutEdge> edges,
            HashSet<string> nodeIds,
            Dictionary<string, int> cache)
        {
            if (cache.TryGetValue(nodeId, out var cached))
            {
                return cached;
            }

            var children = edges
                .Where(e => e.Source.Id == nodeId && nodeIds.Contains(e.Target.Id))
                .Select(e => e.Target.Id)
                .ToList();

            if (children.Count == 0)
            {
                cache[nodeId] = 0;
                return 0;
            }

            // Writing 0 before recursing means a node met again through a cycle counts as depth 0
            // instead of recursing without end.
            cache[nodeId] = 0;
            var depth = 1 + children.Max(tid => GetBranchDepth(tid, edges, nodeIds, cache));
            cache[nodeId] = depth;
            return depth;
        }

        /// <summary>
        /// Renumbers rows in every column except the first. Nodes are grouped by a parent in the
        /// previous column, groups are ordered by that parent's row, and within a group the node
        /// with the longest downstream path takes the lowest row.
        /// </summary>
        private static void ReassignRowsByBranchDepth(
            Dictionary<int, List<LayoutNode>> nodesByLayer,
            Dictionary<string, int> layerByNode,
            List<LayoutEdge> edges,
            List<LayoutNode> nodeList)
        {
            var nodeIds = new HashSet<string>(nodeList.Select(n => n.Id));
            var depthCache = new Dictionary<string, int>();

            foreach (var layerKey in nodesByLayer.Keys.OrderBy(k => k))
            {
                if (layerKey == 0) continue;

                var layerNodes = nodesByLayer[layerKey];
                var prevLayer = layerKey - 1;

                var byParent = new Dictionary<string, List<LayoutNode>>();
                foreach (var node in layerNodes)
                {
                    // Only the first matching edge decides the parent, so a node with several
                    // parents in the previous column is grouped under just one of them.
                    var parent = edges.FirstOrDefault(e =>
                        e.Target.Id == node.Id
                        && layerByNode.TryGetValue(e.Source.Id, out var l) && l == prevLayer);
                    // Nodes with no parent there share the empty key and are ordered after all
                    // other groups.
                    var key = parent?.Source.Id ?? string.Empty;
                    if (!byParent.ContainsKey(key))
                    {
                        byParent[key] = new List<LayoutNode>();
                    }
                    byParent[key].Add(node);
                }

                var nodeById = nodeList.ToDictionary(n => n.Id);
                var parentGroupOrder = byParent
                    .OrderBy(g => g.Key == string.Empty ? int.MaxValue
                        : nodeById.TryGetValue(g.Key, out var pn) ? pn.PositionInLayer : int.MaxValue)
                    .ThenBy(g => g.Key)
                    .ToList();

                var nextRow = 0;
                foreach (var group in parentGroupOrder)
                {
                    // A group never starts above its parent's row, but earlier groups can push it
                    // further down. Example: a parent in row 2 with children of depth 3 and 0
                    // gives rows 2 and 3; a next group whose parent is in row 3 then starts at 4.
                    if (group.Key != string.Empty && nodeById.TryGetValue(group.Key, out var parentNode))
                    {
                        nextRow = Math.Max(nextRow, parentNode.PositionInLayer);
                    }

                    // Ties in depth go to the node with fewer artifact associations first.
                    foreach (var node in group.Value
                        .OrderByDescending(n => GetBranchDepth(n.Id, edges, nodeIds, depthCache))
                        .ThenBy(n => n.ArtifactAssociationCount))
                    {
                        node.PositionInLayer = nextRow++;
                    }
                }
            }
        }

        /// <summary>
        /// Groups artifacts linked by any edge under their first non-dummy neighbour and puts them
        /// in a row centred below it. When that row collides, StackArtifactsBelow places them
        /// instead, and unlinked artifacts go into a column at startX. Each placed box is added to
        /// occupied, so later artifacts avoid it.
        /// </summary>
        private static void ArrangeArtifacts(LayoutGraph graph, double startX)
        {
            // Sorting by Label fixes the order in which artifacts join their groups and the
            // unlinked column.
            var artifacts = graph.Nodes
                .Where(n => n.IsArtifact)
                .OrderBy(n => n.Label)
                .ToList();

            if (artifacts.Count == 0)
            {
                return;
            }

            // Container nodes are left out of the obstacle list; otherwise an artifact inside a
            // container would collide with the container's own box.
            var containerIds = new HashSet<string>(
                graph.Nodes
                    .Where(n => n.IsContainer)
                    .Select(n => n.Id));

            var occupied = graph.Nodes
                .Where(n => !n.IsDummy && !n.IsArtifact && !containerIds.Contains(n.Id))
                .Select(n => new Rect(n.X, n.Y, n.Width, n.Height))
                .ToList();

            var attachments = new Dictionary<string, (LayoutNode Anchor, List<LayoutNode> Artifacts)>();
            var unlinked = new List<LayoutNode>();

            foreach (var artifact in artifacts)
            {
                // The anchor is the other end of the first edge touching the artifact, whatever
                // the edge type.
                var anchor = graph.Edges
                    .Where(e => e.Source.Id == artifact.Id || e.Target.Id == artifact.Id)
                    .Select(e => e.Source.Id == artifact.Id ? e.Target : e.Source)
                    .FirstOrDefault(n => !n.IsDummy);

                if (anchor == null)
                {
                    unlinked.Add(artifact);
                    continue;
                }

                if (!attachments.ContainsKey(anchor.Id))
                {
                    attachments[anchor.Id] = (anchor, new List<LayoutNode>());
                }

                attachments[anchor.Id].Artifacts.Add(artifact);
            }

            var unplacedY = 40.0;
            foreach (var (anchor, group) in attachments.Values)
            {
                var preferredX = anchor.X + anchor.Width / 2.0;
                var preferredY = anchor.Y + anchor.Height + ArtifactOffset;
                // Example: two 100-wide artifacts under a 100-wide anchor at X = 200 form a
                // 220-wide row starting at x = 250 - 110 = 140, 60 below the anchor.
                var stackWidth = group.Sum(a => a.Width) + (group.Count - 1) * ArtifactRowGap;
                var x = Math.Max(0, preferredX - stackWidth / 2.0);
                var row = group.Max(a => a.Height);
                var candidate = new Rect(x, preferredY, stackWidth, row);

                // The whole row is tested with ArtifactClearance padding and is placed as one unit
                // only if it is clear.
                if (!Intersects(candidate, occupied, ArtifactClearance))
                {
                    var cursor = x;
                    foreach (var artifact in group)
                    {
                        artifact.X = cursor;
                        artifact.Y = preferredY;
                        occupied.Add(new Rect(artifact.X, artifact.Y, artifact.Width, artifact.Height));
                        cursor += artifact.Width + ArtifactRowGap;
                    }
                    continue;
                }

                StackArtifactsBelow(group, anchor, occupied);
            }

            // Unlinked artifacts start at y 40, and each next one goes ArtifactStep below the
            // previous one.
            foreach (var artifact in unlinked)
            {
                artifact.X = startX;
                artifact.Y = unplacedY;
                unplacedY += artifact.Height + ArtifactStep;
                occupied.Add(new Rect(artifact.X, artifact.Y, artifact.Width, artifact.Height));
            }
        }

        /// <summary>
        /// Places each artifact of the group on its own, trying in order: six slots straight below
        /// the anchor, then right of, left of and above it, then a grid search, and finally the
        /// first slot below even if it overlaps. Example: an anchor bottom at 200 and a 40-high
        /// artifact try tops 260, 360, 460, 560, 660 and 760.
        /// </summary>
        private static void StackArtifactsBelow(
            List<LayoutNode> group,
            LayoutNode anchor,
            List<Rect> existingRects)
        {
            var preferredTop = anchor.Y + anchor.Height;
            foreach (var artifact in group)
            {
                Offset? placement = null;
                var step = artifact.Height + ArtifactOffset;
                for (var ring = 0; ring < ArtifactSearchRings && placement is null; ring++)
                {
                    var top = preferredTop + ArtifactOffset + (ring * step);
                    var candidate = new Offset(anchor.X, top);
                    if (!Intersects(new Rect(candidate.X, candidate.Y, artifact.Width, artifact.Height), existingRects, ArtifactClearance))
                    {
                        placement = candidate;
                    }
                }

                if (placement is null)
                {
                    foreach (var candidate in new[]
                    {
                        new Offset(anchor.X + anchor.Width + ArtifactOffset, anchor.Y),
                        new Offset(Math.Max(0, anchor.X - ArtifactOffset - artifact.Width), anchor.Y),
                        new Offset(anchor.X, Math.Max(0, preferredTop - ArtifactOffset - artifact.Height))
                    })
                    {
                        if (candidate.X < 0
                            || candidate.Y < 0
                            || Intersects(
                                new Rect(candidate.X, candidate.Y, artifact.Width, artifact.Height),
                                existingRects,
                                ArtifactClearance))
                        {
                            continue;
                        }

                        placement = candidate;
                        break;
                    }
                }

                placement ??= FindNearestFreeSpot(anchor.X, preferredTop + ArtifactOffset, artifact.Width, artifact.Height, existingRects)
                               ?? new Offset(anchor.X, preferredTop + ArtifactOffset);

                artifact.X = placement.Value.X;
                artifact.Y = placement.Value.Y;
                // Recording the box makes the next artifact of this group, and later groups, avoid
                // it.
                existingRects.Add(new Rect(artifact.X, artifact.Y, artifact.Width, artifact.Height));
            }
        }

        /// <summary>
        /// Searches square rings around the preferred point, nearest ring first, on a grid whose
        /// cells are the artifact size plus ArtifactRowGap. Within a ring, cells are scanned top to
        /// bottom and left to right, and the first free cell with no negative coordinate wins. Ring
        /// r has 8r cells and ring 0 has one, so up to 169 cells are tried before null is returned.
        /// </summary>
        private static Offset? FindNearestFreeSpot(
            double preferredX,
            double preferredY,
            double width,
            double height,
            List<Rect> existingRects)
        {
            var stepX = width + ArtifactRowGap;
            var stepY = height + ArtifactRowGap;
            for (var ring = 0; ring <= ArtifactSearchRings; ring++)
            {
                for (var dy = -ring; dy <= ring; dy++)
                {
                    for (var dx = -ring; dx <= ring; dx++)
                    {
                        // Keeps only cells on the ring's border; inner cells were already checked
                        // in earlier rings.
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != ring)
                        {
                            continue;
                        }

                        var x = preferredX + dx * stepX;
                        var y = preferredY + dy * stepY;
                        if (x < 0 || y < 0)
                        {
                            continue;
                        }

                        var candidate = new Rect(x, y, width, height);
                        if (!Intersects(candidate, existingRects, ArtifactClearance))
                        {
                            return new Offset(x, y);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Refits non-pool containers that LayoutNodeSet did not already size. Children are shifted
        /// so their bounding box starts at 30,30, the container moves by the same amount, and it is
        /// sized to the box plus 30 on every side. Deepest containers go first, so a nested
        /// container has its final size before its parent measures it; for example, children
        /// spanning x 100 to 250 make the container 210 wide.
        /// </summary>
        private static void AdjustContainers(LayoutGraph graph)
        {
            foreach (var container in graph.Nodes
                         .Where(n => n.IsContainer && !n.BpmnElementType.Equals(PoolType, StringComparison.OrdinalIgnoreCase))
                         .OrderByDescending(GetDepth)
                         .ToList())
            {
                // Border-attached children do not count toward the bounding box, but they are
                // shifted along with the rest.
                var children = container.Children.Where(c => !c.IsBorderAttached).ToList();
                if (children.Count == 0 || container.RecursiveLayoutApplied)
                {
                    continue;
                }

                var minX = children.Min(c => c.X);
                var minY = children.Min(c => c.Y);
                var maxX = children.Max(c => c.X + c.Width);
                var maxY = children.Max(c => c.Y + c.Height);

                foreach (var child in container.Children)
                {
                    child.X = child.X - minX + 30;
                    child.Y = child.Y - minY + 30;
                }

                container.X += minX - 30;
                container.Y += minY - 30;
                container.Width = (float)(maxX - minX + 60);
                container.Height = (float)(maxY - minY + 60);
            }
        }

        /// <summary>
        /// Grows each pool-typed node, lanes included, so its direct artifact children fit with 30
        /// to spare on the right and bottom. Pools are never shrunk here.
        /// </summary>
        private static void ExpandPoolsForArtifacts(LayoutGraph graph)
        {
            var pools = graph.Nodes.Where(node => node.BpmnElementType.Equals(PoolType, StringComparison.OrdinalIgnoreCase)).ToList();

            foreach (var pool in pools)
            {
                var artifactsInPool = pool.Children.Where(child => child.IsArtifact).ToList();
                if (artifactsInPool.Count == 0) continue;

                var poolRight = pool.X + pool.Width;
                var poolBottom = pool.Y + pool.Height;

                foreach (var artifact in artifactsInPool)
                {
                    var artifactRight = artifact.X + artifact.Width + 30;
                    var artifactBottom = artifact.Y + artifact.Height + 30;

                    // Comparing against the current edge means the width only grows as each
                    // artifact is checked.
                    if (artifactRight > Math.Max(poolRight, pool.X + pool.Width))
                    {
                        pool.Width = (float)(artifactRight - pool.X);
                    }

                    if (artifactBottom > Math.Max(poolBottom, pool.Y + pool.Height))
                    {
                        pool.Height = (float)(artifactBottom - pool.Y);
                    }

                    // Also ensure artifact is not outside to the left/top
                    if (artifact.X < pool.X) artifact.X = pool.X + 30;
                    if (artifact.Y < pool.Y) artifact.Y = pool.Y + 30;
                }
            }
        }

        /// <summary>
        /// Walks Children depth-first with an explicit stack. It returns all descendants, not the
        /// starting node, in pop order rather than tree order.
        /// </summary>
        private static List<LayoutNode> GetDescendants(LayoutNode container)
        {
            var descendants = new List<LayoutNode>();
            var stack = new Stack<LayoutNode>(container.Children);

            while (stack.Count > 0)
            {
                var current = stack.Pop();
                descendants.Add(current);

                foreach (var child in current.Children)
                {
                    stack.Push(child);
                }
            }

            return descendants;
        }

        /// <summary>
        /// Axis-aligned overlap test with the candidate grown by padding on all sides. The
        /// inequalities are strict, so a box exactly padding away counts as free: for candidate X
        /// 100, an obstacle right edge of 70 and padding 30, 70 &lt; 70 is false, so there is no
        /// overlap on that side.
        /// </summary>
        private static bool Intersects(Rect rect, IEnumerable<Rect> occupied, double padding = 0.0)
        {
            return occupied.Any(o => rect.X - padding < o.Right
                                     && rect.Right + padding > o.X
                                     && rect.Y - padding < o.Bottom
                                     && rect.Bottom + padding > o.Y);
        }

        /// <summary>
        /// Counts ParentNode links up to a node without a parent, so top-level nodes have depth 0.
        /// </summary>
        private static int GetDepth(LayoutNode node)
        {
            var depth = 0;
            var parent = node.ParentNode;
            while (parent != null)
            {
                depth++;
                parent = parent.ParentNode;
            }

            return depth;
        }

        /// <summary>
        /// Width and height of a laid-out set, measured from its own origin.
        /// </summary>
        private readonly record struct LayoutDimensions(double Width, double Height);
        private readonly record struct Offset(double X, double Y);
        private readonly record struct Rect(double X, double Y, double Width, double Height)
        {
            public double Right => X + Width;
            public double Bottom => Y + Height;
        }
    }
}

/*
 * Assigns a source and a target connection handle index to every edge whose two ends are both
 * non-dummy nodes. Resolve first builds two lookup tables keyed by (source id, target id). The
 * first holds source and target handles for nodes with two or more outgoing flows. The second
 * holds target handles for gateways with two or more incoming flows. It also maps each node to its
 * pool group, and then walks the edges. Cross-lane edges take handles from fixed variant triples,
 * chosen by vertical direction and by horizontal position within the pool. All other edges use the
 * preassignment or a geometric search in HandleHelper, after which element-type rules may
 * overwrite them. Both paths end by pinning border-attached nodes to their placement side and
 * recording the final source handle per node, which later searches on the same source receive.
 */
using WelveLia.Infrastructure.Ai.Models.Layout;
using WelveLia.Shared.Enums;

namespace WelveLia.Infrastructure.Ai.Services.Layout
{
    /// <summary>
    /// Resolves optimal connection point indices for each edge in the layout graph.
    /// </summary>
    internal static class BpmnConnectionHandleResolver
    {
        /// <summary>
        /// Edges touching a dummy node get no entry in the result. Edge order matters, because each
        /// non-cross-lane search sees the source handles already recorded by earlier edges of the
        /// same source.
        /// </summary>
        internal static Dictionary<LayoutEdge, (int SourceHandleIndex, int TargetHandleIndex)> Resolve(LayoutGraph graph)
        {
            Dictionary<LayoutEdge, (int SourceHandleIndex, int TargetHandleIndex)> handlesMap = new Dictionary<LayoutEdge, (int SourceHandleIndex, int TargetHandleIndex)>();
            // Keyed by source node id. Both the cross-lane and the normal path add their final
            // source index here, and the set is passed to FindOptimalHandles as usedSourceHandles.
            Dictionary<string, HashSet<int>> occupiedHandlesPerSource = new Dictionary<string, HashSet<int>>();

            // Both tables are keyed by the (source id, target id) pair, so parallel edges between
            // the same two nodes share one entry.
            var preassignmentMap = PreassignGatewayHandles(graph);
            var targetPreassignmentMap = PreassignGatewayIncomingTargetHandles(graph);

            // ToDictionary throws on duplicate ids, so non-dummy node ids must be unique.
            Dictionary<string, string> nodeGroupMap = graph.Nodes
                .Where(n => !n.IsDummy)
                .ToDictionary(n => n.Id, n => BpmnFlowPoolResolver.Resolve(n));

            foreach (LayoutEdge edge in graph.Edges.Where(e => !e.Source.IsDummy && !e.Target.IsDummy))
            {
                nodeGroupMap.TryGetValue(edge.Source.Id, out string? sourceGroup);
                nodeGroupMap.TryGetValue(edge.Target.Id, out string? targetGroup);

                // A node with no pool group never makes an edge cross-lane. Group ids differing
                // only in letter case count as the same lane.
                bool isCrossLane = !string.IsNullOrEmpty(sourceGroup) &&
                                   !string.IsNullOrEmpty(targetGroup) &&
                                   !sourceGroup.Equals(targetGroup, StringComparison.OrdinalIgnoreCase);

                if (isCrossLane)
                {
                    double srcCy = edge.Source.Y + edge.Source.Height / 2.0;
                    double tgtCy = edge.Target.Y + edge.Target.Height / 2.0;

                    int sourceHandle;
                    int targetHandle;

                    // Equal vertical centers fall into the else branch and use the second pair of
                    // triples.
                    if (srcCy < tgtCy)
                    {
                        // Each triple is ordered left, middle, right for PickProportionalHandle.
                        // For example, a source in the left third of its pool gets 15 here, the
                        // middle third 0, and the right third 14.
                        sourceHandle = PickProportionalHandle(edge.Source, sourceGroup, graph, new[] { 15, 0, 14 });
                        targetHandle = PickProportionalHandle(edge.Target, targetGroup, graph, new[] { 17, 1, 16 });
                    }
                    else
                    {
                        sourceHandle = PickProportionalHandle(edge.Source, sourceGroup, graph, new[] { 19, 2, 18 });
                        targetHandle = PickProportionalHandle(edge.Target, targetGroup, graph, new[] { 21, 3, 20 });
                    }

                    // The cross-lane path skips both preassignment tables and all element-type
                    // rules; only the border-attached override still applies.
                    sourceHandle = KeepBoundaryHandleOutward(edge.Source, sourceHandle, source: true);
                    targetHandle = KeepBoundaryHandleOutward(edge.Target, targetHandle, source: false);
                    if (!occupiedHandlesPerSource.ContainsKey(edge.Source.Id))
                        occupiedHandlesPerSource[edge.Source.Id] = new HashSet<int>();
                    occupiedHandlesPerSource[edge.Source.Id].Add(sourceHandle);
                    handlesMap[edge] = (sourceHandle, targetHandle);
                    continue;
                }

                bool sourceIsGateway = edge.Source.BpmnElementType.Contains("gateway", StringComparison.OrdinalIgnoreCase);
                bool targetIsGateway = edge.Target.BpmnElementType.Contains("gateway", StringComparison.OrdinalIgnoreCase);

                if (!occupiedHandlesPerSource.ContainsKey(edge.Source.Id))
                    occupiedHandlesPerSource[edge.Source.Id] = new HashSet<int>();

                HashSet<int> occupied = occupiedHandlesPerSource[edge.Source.Id];

                bool hasPreassignedHandles = false;
                int sourceHandleIndex;
                int targetHandleIndex;

                // A preassigned pair replaces the geometric search. hasPreassignedHandles then
                // shields the target from the later top override and a gateway source from the
                // left-side override.
                if (preassignmentMap.TryGetValue((edge.Source.Id, edge.Target.Id), out (int Source, int Target) preassigned))
                {
                    (sourceHandleIndex, targetHandleIndex) = preassigned;
                    hasPreassignedHandles = true;
                }
                else
                {
                    (sourceHandleIndex, targetHandleIndex) = HandleHelper.FindOptimalHandles(
                        edge.Source.X,
                        edge.Source.Y,
                        edge.Source.Width,
                        edge.Source.Height,
                        edge.Target.X,
                        edge.Target.Y,
                        edge.Target.Width,
                        edge.Target.Height,
                        sourceIsGateway,
                        targetIsGateway,
                        usedSourceHandles: occupied);
                }

                // The incoming-gateway table overrides the target even when the source table
                // already set both handles. The source is only reset when no source preassignment
                // exists: feedback edges then take the source from GetBackEdgeHandles (0 or 2),
                // and all others take 4.
                if (targetPreassignmentMap.TryGetValue((edge.Source.Id, edge.Target.Id), out int srcHandle))
                {
                    targetHandleIndex = srcHandle;
                    if (!hasPreassignedHandles)
                    {
                        if (edge.IsFeedback)
                        {
                            (sourceHandleIndex, _) = GetBackEdgeHandles(edge);
                        }
                        else
                        {
                            sourceHandleIndex = 4;
                        }
                    }
                }

                // Side-specific approach enforcement — but not for association edges,
                // which are subordinate attachments rather than directed flows.
                if (edge.Type != EdgeType.Association)
                {
                    if (!string.IsNullOrEmpty(edge.Source.BpmnElementType) && edge.Source.BpmnElementType.StartsWith("start", StringComparison.OrdinalIgnoreCase))
                    {
                        sourceHandleIndex = 4; // force Start Event flow lines to flow out of the bottom (outgoing)
                    }
                    if (!string.IsNullOrEmpty(edge.Target.BpmnElementType) && edge.Target.BpmnElementType.StartsWith("end", StringComparison.OrdinalIgnoreCase))
                    {
                        targetHandleIndex = 7; // force End Event flow lines to terminate at the top (incoming)
                    }

                    // Only edges untouched by both tables reach this rule. An activity or gateway
                    // target then gets 7 whatever the search returned, while artifact targets and
                    // other types keep the search result.
                    if (!hasPreassignedHandles && !targetPreassignmentMap.ContainsKey((edge.Source.Id, edge.Target.Id)))
                    {
                        if (!edge.Target.IsArtifact)
                        {
                            if (IsActivityElement(edge.Target.BpmnElementType) || IsGatewayElement(edge.Target.BpmnElementType))
                            {
                                targetHandleIndex = 7; // Incoming top (no outgoing correspondent)
                            }
                        }
                    }

                    // HandleHelper classifies the index. Only a source handle on the Left side is
                    // replaced with 4, and for activities this applies even to preassigned
                    // handles.
                    if (!edge.Source.IsArtifact && IsActivityElement(edge.Source.BpmnElementType) && HandleHelper.GetHandlePosition(sourceHandleIndex, HandleHelper.HandleType.Source) == HandleHelper.HandlePosition.Left)
                    {
                        sourceHandleIndex = 4; // Activities exit ONLY from the bottom (outgoing)
                    }

                    // Unlike the activity rule above, preassigned gateway sources keep a left
                    // handle.
                    if (IsGatewayElement(edge.Source.BpmnElementType) && !hasPreassignedHandles && HandleHelper.GetHandlePosition(sourceHandleIndex, HandleHelper.HandleType.Source) == HandleHelper.HandlePosition.Left)
                    {
                        sourceHandleIndex = 4; // Gateways exit ONLY from the bottom (outgoing)
                    }
                }

                // This runs last, so a border-attached placement overrides every earlier rule,
                // including the start and end overrides.
                sourceHandleIndex = KeepBoundaryHandleOutward(edge.Source, sourceHandleIndex, source: true);
                targetHandleIndex = KeepBoundaryHandleOutward(edge.Target, targetHandleIndex, source: false);
                // The recorded value is the final index after all overrides, so later searches on
                // this source see what was actually used.
                occupied.Add(sourceHandleIndex);
                handlesMap[edge] = (sourceHandleIndex, targetHandleIndex);
            }

            return handlesMap;
        }

        /// <summary>
        /// Force a handle index of a border-attached node onto the side given by its
        /// <see cref="LabelPlacementType" />. Other nodes and unset placements are left unchanged.
        /// </summary>
        private static int KeepBoundaryHandleOutward(LayoutNode node, int handleId, bool source)
        {
            // Example: a border-attached node with placement Top gets 2 as a source and 1 as a
            // target. With Right it gets 4 as a source and 5 as a target.
            if (!node.IsBorderAttached)
            {
                return handleId;
            }

            return node.LabelPlacement switch
            {
                LabelPlacementType.Top => source ? 2 : 1,
                LabelPlacementType.Bottom => source ? 0 : 3,
                LabelPlacementType.Right => source ? 4 : 5,
                LabelPlacementType.Left => source ? 6 : 7,
                _ => handleId,
            };
        }

        /// <summary>
        /// Matching is by lowercased substring, so "user_task" or "Sub_Process" both count. Null,
        /// empty or whitespace types return false.
        /// </summary>
        private static bool IsActivityElement(string elementType)
        {
            if (string.IsNullOrWhiteSpace(elementType))
            {
                return false;
            }
            string lower = elementType.ToLowerInvariant();
            return lower.Contains("task") || lower.Contains("sub_process") || lower.Contains("call_activity");
        }

        /// <summary>
        /// Case-insensitive substring match; null, empty or whitespace types return false.
        /// </summary>
        private static bool IsGatewayElement(string elementType)
        {
            if (string.IsNullOrWhiteSpace(elementType))
            {
                return false;
            }
            return elementType.Contains("gateway", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the length of the longest chain of outgoing edges to non-dummy targets, memoized
        /// by node id in a cache shared across all groups in PreassignGatewayHandles. For A→B→C, C
        /// is 0, B is 1 and A is 2.
        /// </summary>
        private static int GetBranchDepth(LayoutNode node, Dictionary<string, int> cache)
        {
            if (cache.TryGetValue(node.Id, out int depth))
            {
                return depth;
            }

            List<LayoutEdge> outgoing = node.OutgoingEdges.Where(e => !e.Target.IsDummy).ToList();
            if (outgoing.Count == 0)
            {
                cache[node.Id] = 0;
                return 0;
            }

            // Seeding 0 before recursing means a cycle that returns to this node reads 0 instead
            // of recursing without end. The real value is written after all children finish.
            cache[node.Id] = 0; // Prevent cycles
            int maxDepth = 1 + outgoing.Max(e => GetBranchDepth(e.Target, cache));
            cache[node.Id] = maxDepth;
            return maxDepth;
        }

        /// <summary>
        /// Groups non-association edges between non-dummy nodes by source id. Any source with at
        /// least two such edges gets entries, whatever its element type.
        /// </summary>
        private static Dictionary<(string Source, string Target), (int Source, int Target)> PreassignGatewayHandles(LayoutGraph graph)
        {
            var preassignments = new Dictionary<(string Source, string Target), (int Source, int Target)>();
            var depthCache = new Dictionary<string, int>();

            var outgoingGroups = graph.Edges
                .Where(e => !e.Source.IsDummy && !e.Target.IsDummy && e.Type != EdgeType.Association)
                .ToList()
                .GroupBy(e => e.Source.Id);

            foreach (var group in outgoingGroups)
            {
                var edges = group.ToList();
                if (edges.Count < 2)
                {
                    continue;
                }

                var gateway = edges[0].Source;
                double gatewayCenterX = gateway.X + gateway.Width / 2.0;
                double gatewayCenterY = gateway.Y + gateway.Height / 2.0;

                // With two edges, the back edge is the first one whose target center lies left of
                // the source center. If both lie left, the second one is treated as forward and
                // gets (4, 7).
                if (edges.Count == 2)
                {
                    // Exactly 2 outgoing (e.g. loop back edge + forward edge)
                    var backEdge = edges.FirstOrDefault(e => (e.Target.X + e.Target.Width / 2.0) < gatewayCenterX);
                    if (backEdge != null)
                    {
                        var forwardEdge = edges.First(e => e != backEdge);
                        (int Source, int Target) backRoute = GetBackEdgeHandles(backEdge);
                        preassignments[(backEdge.Source.Id, backEdge.Target.Id)] = (backRoute.Source, backRoute.Target);
                        preassignments[(forwardEdge.Source.Id, forwardEdge.Target.Id)] = (4, 7);
                    }
                    else
                    {
                        // if none of the edges are back edges, spread them vertically
                        double belowThreshold = gatewayCenterY + gateway.Height * 0.50;
 
                        var lowerEdges = edges.Where(e => (e.Target.Y + e.Target.Height / 2.0) > belowThreshold).ToList();
                        var upperEdges = edges.Where(e => (e.Target.Y + e.Target.Height / 2.0) <= belowThreshold).ToList();
                        // Exactly one target below the source's bottom and one at or above it: the
                        // lower target gets source 0 and the other gets source 4.
                        if (lowerEdges.Count == 1 && upperEdges.Count == 1)
                        {
                            preassignments[(lowerEdges[0].Source.Id, lowerEdges[0].Target.Id)] = (0, 7);
                            preassignments[(upperEdges[0].Source.Id, upperEdges[0].Target.Id)] = (4, 7);
                        }
                        else
                        {
                            // Fallback: sort by depth + downstream artifact count
                            var sortedEdges = edges
                                .Select(e => (Edge: e, Depth: GetBranchDepth(e.Target, depthCache)))
                                .OrderBy(x => x.Depth)
                                .ThenByDescending(x => x.Edge.Target.ArtifactAssociationCount)
                                .ToList();

                            preassignments[(sortedEdges[0].Edge.Source.Id, sortedEdges[0].Edge.Target.Id)] = (0, 7);
                            preassignments[(sortedEdges[1].Edge.Source.Id, sortedEdges[1].Edge.Target.Id)] = (4, 7);
                        }
                    }
                }
                else
                {
                    // 3 or more outgoing
                    var leftEdges = edges.Where(e => (e.Target.X + e.Target.Width / 2.0) < gatewayCenterX).ToList();
                    var rightEdges = edges.Where(e => (e.Target.X + e.Target.Width / 2.0) >= gatewayCenterX).ToList();

                    // These counters record how many entries back edges took from fwdBottom and
                    // fwdTop. They seed bottomIndex and rightIndex below, and those arrays hold
                    // the same values, so right-side edges continue after the handles back edges
                    // used.
                    int backSourceIndex = 0;
                    int backTargetIndex = 0;
                    int[] fwdTop = { 2, 18, 19 };
                    int[] fwdBottom = { 0, 14, 15 };

                    foreach (var backEdge in leftEdges)
                    {
                        (int Source, int Target) backRoute = GetBackEdgeHandles(backEdge);
                        // A back route starting at 0 draws from fwdBottom, and any other draws
                        // from fwdTop. Beyond three entries, element 0 is reused.
                        int assignedSource = backRoute.Source == 0 
                            ? (backSourceIndex < fwdBottom.Length ? fwdBottom[backSourceIndex++] : fwdBottom[0]) 
                            : (backTargetIndex < fwdTop.Length ? fwdTop[backTargetIndex++] : fwdTop[0]);

                        preassignments[(backEdge.Source.Id, backEdge.Target.Id)] = (assignedSource, backRoute.Target);
                    }


                    if (rightEdges.Count == 0) continue;
                    // Example: a height of 40 gives 20, and a height of 100 gives 40.
                    double threshold = Math.Max(gateway.Height * 0.4, 20.0);

                    var orderedRightEdges = rightEdges.Select(e =>
                    {
                        double tCy = e.Target.Y + e.Target.Height / 2.0;
                        double dX = (e.Target.X + e.Target.Width / 2.0) - gatewayCenterX;
                        double dY = tCy - gatewayCenterY;
                        HandleHelper.HandlePosition pos = GetBpmnFlowPosition(dX, dY, threshold);
                        return (Edge: e, Position: pos, DeltaX: dX, DeltaY: dY);
                    }).ToList();

                    int[] otherVariants = { 4, 22, 23 };
                    int[] bottomVariants = { 0, 14, 15 };
                    int[] rightVariants = { 2, 18, 19 };

                    int otherIndex = 0;
                    int bottomIndex = backSourceIndex;
                    int rightIndex = backTargetIndex;

                    // GetBpmnFlowPosition only returns Bottom, Right or Top, so these three passes
                    // cover every right-side edge.
                    foreach (var pos in new[] { HandleHelper.HandlePosition.Bottom, HandleHelper.HandlePosition.Right, HandleHelper.HandlePosition.Top })
                    {
                        var posEdges = orderedRightEdges.Where(x => x.Position == pos).ToList();

                        if (pos == HandleHelper.HandlePosition.Bottom)
                        {
                            // Bottom edges are ordered farthest below first, Right edges farthest
                            // right first, and Top edges highest first. The most extreme edge in
                            // each group therefore takes the first free variant.
                            posEdges = posEdges.OrderByDescending(x => x.DeltaY).ToList();
                        }
                        else if (pos == HandleHelper.HandlePosition.Right)
                        {
                            posEdges = posEdges.OrderByDescending(x => x.DeltaX).ToList();
                        }
                        else
                        {
                            posEdges = posEdges.OrderBy(x => x.DeltaY).ToList();
                        }

                        foreach (var orderedEdge in posEdges)
                        {
                            LayoutEdge edge = orderedEdge.Edge;
                            int resolvedSource;
                            int resolvedTarget;

                            if (orderedEdge.Position == HandleHelper.HandlePosition.Bottom)
                            {
                                // Example: with one back edge that took 0 from fwdBottom,
                                // bottomIndex starts at 1, so the first Bottom edge here gets 14,
                                // the next gets 15, and any further ones get 0.
                                resolvedSource = bottomIndex < bottomVariants.Length ? bottomVariants[bottomIndex++] : bottomVariants[0];
                                resolvedTarget = 7;
                            }
                            else if (orderedEdge.Position == HandleHelper.HandlePosition.Right)
                            {
                                resolvedSource = rightIndex < rightVariants.Length ? rightVariants[rightIndex++] : rightVariants[0];
                                resolvedTarget = 7;
                            }
                            else
                            {
                                // Top edges use their own counter starting at 0. Every right-side
                                // target in this branch enters at 7.
                                resolvedSource = otherIndex < otherVariants.Length ? otherVariants[otherIndex++] : otherVariants[0];
                                resolvedTarget = 7;
                            }

                            preassignments[(edge.Source.Id, edge.Target.Id)] = (resolvedSource, resolvedTarget);
                        }
                    }
                }
            }

            return preassignments;
        }

        /// <summary>
        /// Groups the same edge set by target and keeps only targets whose type contains "gateway"
        /// and that have at least two incoming edges. Only the target handle is returned, and
        /// Resolve chooses the source itself.
        /// </summary>
        private static Dictionary<(string Source, string Target), int> PreassignGatewayIncomingTargetHandles(LayoutGraph graph)
        {
            var preassignments = new Dictionary<(string Source, string Target), int>();

            var incomingGroups = graph.Edges
                .Where(e => !e.Source.IsDummy && !e.Target.IsDummy && e.Type != EdgeType.Association)
                .ToList()
                .GroupBy(e => e.Target.Id);

            foreach (var group in incomingGroups)
            {
                var edges = group.ToList();
                if (edges.Count < 2)
                {
                    continue;
                }

                var gateway = edges[0].Target;
                if (!gateway.BpmnElementType.Contains("gateway", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                double targetCx = gateway.X + gateway.Width / 2.0;

                // Sources are to the right of or left of the gateway.
                var rightSources = edges.Where(e => e.Source.X + e.Source.Width / 2.0 > targetCx).ToList();
                var leftSources = edges.Where(e => e.Source.X + e.Source.Width / 2.0 <= targetCx).ToList();

                if (rightSources.Count == 1)
                {
                    preassignments[(rightSources[0].Source.Id, rightSources[0].Target.Id)] = 1; // right
                }
                else if (rightSources.Count >= 2)
                {
                    // Sorted by source center Y: the lowest source gets 3 and every other gets 1.
                    // For example, three right sources are assigned 1, 1, 3.
                    var sorted = rightSources.OrderBy(e => e.Source.Y + e.Source.Height / 2.0).ToList();
                    for (int i = 0; i < sorted.Count; i++)
                    {
                        var edge = sorted[i];
                        int assigned = (i == 0) ? 1 : (i == sorted.Count - 1) ? 3 : 1;
                        preassignments[(edge.Source.Id, edge.Target.Id)] = assigned;
                    }
                }

                if (leftSources.Count == 0)
                {
                    continue;
                }

                // A single left source gets 7 even when right sources also exist.
                if (leftSources.Count == 1)
                {
                    preassignments[(leftSources[0].Source.Id, leftSources[0].Target.Id)] = 7; // top
                    continue;
                }

                var orderedLeftSources = leftSources.OrderBy(e => e.Source.Y + e.Source.Height / 2.0).ToList();

                for (int i = 0; i < orderedLeftSources.Count; i++)
                {
                    var edge = orderedLeftSources[i];
                    var tKey = (edge.Source.Id, edge.Target.Id);

                    // Sorted top to bottom: the first gets 1, the last 3, and any in between 7.
                    // For example, four left sources give 1, 7, 7, 3, and two give 1, 3.
                    int assigned = (i == 0) ? 1 : (i == orderedLeftSources.Count - 1) ? 3 : 7;
                    
                    preassignments[tKey] = assigned;
                }
            }

            return preassignments;
        }

        /// <summary>
        /// Returns (0, 3) only when the source center is more than 50 units below the target
        /// center, and (2, 1) otherwise. For example, centers 200 and 120 give (0, 3), while 150
        /// and 120 give (2, 1).
        /// </summary>
        private static (int sourceHandle, int targetHandle) GetBackEdgeHandles(LayoutEdge edge)
        {
            double srcCy = edge.Source.Y + edge.Source.Height / 2.0;
            double tgtCy = edge.Target.Y + edge.Target.Height / 2.0;

            if (srcCy > tgtCy + 50)
            {
                // Source is clearly below target
                return (sourceHandle: 0, targetHandle: 3);
            }
            else
            {
                // Target is below (or about the same level as) source
                return (sourceHandle: 2, targetHandle: 1);
            }
        }

        /// <summary>
        /// With fewer than three variants it returns the first one, or 0 when the array is empty.
        /// The pool is found by a case-insensitive id match among container nodes, scanning
        /// graph.Nodes on each call.
        /// </summary>
        private static int PickProportionalHandle(LayoutNode element, string? poolGroupId, LayoutGraph graph, int[] handleVariants)
        {
            if (handleVariants.Length < 3)
            {
                return handleVariants.Length > 0 ? handleVariants[0] : 0;
            }

            LayoutNode? poolNode = null;
            if (!string.IsNullOrEmpty(poolGroupId))
            {
                poolNode = graph.Nodes.FirstOrDefault(n =>
                    n.Id.Equals(poolGroupId, StringComparison.OrdinalIgnoreCase) &&
                    n.IsContainer);
            }

            // A missing pool or a non-positive width falls back to the middle variant.
            if (poolNode == null)
            {
                return handleVariants[1]; // fallback to centered variant
            }

            double poolX = poolNode.X;
            float poolW = poolNode.Width;

            if (poolW <= 0)
            {
                return handleVariants[1];
            }

            // Calculate normalized fraction along horizontal extent
            double elementCenterX = element.X + element.Width / 2.0;
            // Example: pool X=0 and W=900. A center at 200 gives about 0.22 and the left variant,
            // 450 gives 0.5 and the middle one, and 700 gives about 0.78 and the right one.
            // Exactly 0.33 or 0.66 stays in the middle, and centers outside the pool give
            // fractions below 0 or above 1, which map to the left or right variant.
            double fraction = (elementCenterX - poolX) / poolW;

            // Divide into 3 proportional thirds
            if (fraction < 0.33)
            {
                return handleVariants[0]; // left variant
            }
            else if (fraction > 0.66)
            {
                return handleVariants[2]; // right variant
            }
            else
            {
                return handleVariants[1]; // middle variant
            }
        }

        /// <summary>
        /// Never returns Left; a large negative deltaX also yields Right. Example with threshold
        /// 20: dX=200 and dY=45 pass both tests (45 ≥ 20 and 45 ≥ 40), giving Bottom. dX=300 and
        /// dY=45 fail the second test (45 &lt; 60), giving Right.
        /// </summary>
        internal static HandleHelper.HandlePosition GetBpmnFlowPosition(double deltaX, double deltaY, double verticalThreshold)
        {
            // Vertical orientation dominates
            if (Math.Abs(deltaY) >= verticalThreshold && Math.Abs(deltaY) >= Math.Abs(deltaX) * 0.2)
            {
                return deltaY > 0 ? HandleHelper.HandlePosition.Bottom : HandleHelper.HandlePosition.Top;
            }

            // Horizontal orientation
            if (Math.Abs(deltaX) > Math.Abs(deltaY))
            {
                return HandleHelper.HandlePosition.Right;
            }

            // Ambiguous case
            return deltaY > 0 ? HandleHelper.HandlePosition.Bottom : HandleHelper.HandlePosition.Top;
        }
    }
}

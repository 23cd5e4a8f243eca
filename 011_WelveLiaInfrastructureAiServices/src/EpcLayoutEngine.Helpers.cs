using Microsoft.Extensions.Logging;
using WelveLia.Infrastructure.Ai.Models.Layout;
using System.Collections.Immutable;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

/// <summary>
/// Architecture-focused EPC layout engine with correct BPMN semantics and proper gateway merge positioning
/// </summary>
public partial class EpcLayoutEngine
{
    // === Helper Functions ===

    /// <summary>
    /// Aligns single-node layers horizontally with their connected neighbors for clear vertical flow.
    /// BPMN 2.0 Compliance: Creates visual vertical alignment for straight edges (no zigzag).
    /// </summary>
    private void AlignSingleEdgeNodes(
        GraphComponent component,
        List<LayerInfo> layers,
        List<LayoutNode> flowNodes,
        float mainColumnX,
        float mainColumnWidth)
    {
        foreach (var layer in layers)
        {
            var nodesInLayer = layer.Nodes.Where(n => flowNodes.Contains(n)).ToList();

            if (nodesInLayer.Count == 1)
            {
                var node = nodesInLayer[0];

                // Check outgoing edges (prefer aligning with target)
                var outgoingEdges = node.OutgoingEdges.Where(e => !e.IsFeedback && !ArtifactTypes.Contains(e.Target.BpmnElementType)).ToList();
                if (outgoingEdges.Count == 1)
                {
                    // The target's current X is used. A later move of that target when its own
                    // layer is handled is not passed back to this node.
                    var target = outgoingEdges[0].Target;
                    // Align center to target center
                    var targetCenterX = (float)(target.X + target.Width / 2f);
                    // For example, a target at X=100 with width 120 has its center at 160, so a
                    // node of width 40 moves to X=140.
                    var nodeNewX = targetCenterX - node.Width / 2f;

                    // Differences of 1px or less are left as they are.
                    if (Math.Abs(node.X - nodeNewX) > 1.0) // Only adjust if difference > 1px
                    {
                        _logger?.LogDebug("Aligning node '{Label}' (layer {Layer}) X={OldX:F1} → {NewX:F1} to match successor '{Target}'",
                            node.Label, layer.Rank, node.X, nodeNewX, target.Label);
                        node.X = nodeNewX;
                    }
                }
                else
                {
                    // Check incoming edges (fallback: align with source)
                    var incomingEdges = node.IncomingEdges.Where(e => !e.IsFeedback && !ArtifactTypes.Contains(e.Source.BpmnElementType)).ToList();
                    // The fallback applies when there are zero or several forward, non-artifact
                    // outgoing edges. Feedback and artifact edges never pull a node.
                    if (incomingEdges.Count == 1)
                    {
                        var source = incomingEdges[0].Source;
                        var sourceCenterX = (float)(source.X + source.Width / 2f);
                        var nodeNewX = sourceCenterX - node.Width / 2f;

                        if (Math.Abs(node.X - nodeNewX) > 1.0)
                        {
                            _logger?.LogDebug("Aligning node '{Label}' (layer {Layer}) X={OldX:F1} → {NewX:F1} to match predecessor '{Source}'",
                                node.Label, layer.Rank, node.X, nodeNewX, source.Label);
                            node.X = nodeNewX;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Minimizes edge crossings using Barycenter heuristic
    /// </summary>
    private void MinimizeCrossings(List<LayerInfo> layers, int maxIterations)
    {
        // The loop stops early once a full down-and-up sweep leaves every layer unchanged. A
        // maxIterations of zero or less leaves the order untouched.
        for (int iter = 0; iter < maxIterations; iter++)
        {
            bool changed = false;

            // Forward pass
            for (int i = 1; i < layers.Count; i++)
            {
                var currentLayer = layers[i];
                var previousLayer = layers[i - 1];

                // The compound assignment does not short-circuit, so ReorderLayer runs for every
                // layer even after an earlier layer has already reported a change.
                changed |= ReorderLayer(currentLayer, previousLayer, forward: true);
            }

            // Backward pass
            for (int i = layers.Count - 2; i >= 0; i--)
            {
                var currentLayer = layers[i];
                var nextLayer = layers[i + 1];

                changed |= ReorderLayer(currentLayer, nextLayer, forward: false);
            }

            if (!changed) break;
        }
    }

    /// <summary>
    /// Reorders a layer using Barycenter heuristic
    /// </summary>
    private bool ReorderLayer(LayerInfo currentLayer, LayerInfo adjacentLayer, bool forward)
    {
        var originalOrder = currentLayer.Nodes.ToList();
        var barycenters = new Dictionary<LayoutNode, double>();

        foreach (var node in currentLayer.Nodes)
        {
            var neighbors = forward
                ? node.IncomingEdges.Where(e => !e.IsFeedback).Select(e => e.Source)
                : node.OutgoingEdges.Where(e => !e.IsFeedback).Select(e => e.Target);

            // Only neighbours in the directly adjacent layer count. Edges that skip layers do not
            // influence the order.
            var validNeighbors = neighbors.Where(n => adjacentLayer.Nodes.Contains(n)).ToList();

            // A node with no neighbour in the adjacent layer keeps its current position as its
            // key. Neighbours at positions 0 and 3 give 1.5.
            barycenters[node] = validNeighbors.Any()
                ? validNeighbors.Average(n => n.PositionInLayer)
                : node.PositionInLayer;
        }

        // The label tie-break keeps the order the same from run to run. Nodes with equal keys and
        // equal labels keep their previous relative order, because OrderBy is stable.
        currentLayer.Nodes = currentLayer.Nodes
            .OrderBy(n => barycenters[n])
            .ThenBy(n => n.Label)
            .ToList();

        // Update positions
        for (int i = 0; i < currentLayer.Nodes.Count; i++)
        {
            // Positions are rewritten at once, so the next layer in the same pass computes its
            // barycenters against this new order. This is why the passes run one layer at a time.
            currentLayer.Nodes[i].PositionInLayer = i;
        }

        return !originalOrder.SequenceEqual(currentLayer.Nodes);
    }

    /// <summary>
    /// Shifts all downstream nodes after a gateway merge by a given horizontal amount
    /// This preserves gateway positioning while allowing downstream alignment
    /// </summary>
    private void ShiftDownstreamNodes(LayoutNode mergeGateway, float horizontalShift, GraphComponent component, List<LayerInfo> layers, int currentLayerRank)
    {
        _logger?.LogInformation("Shifting downstream nodes after gateway merge {GatewayLabel} by {Shift:F1}px",
            mergeGateway.Label, horizontalShift);

        // The entry log above is written even when no shift follows.
        if (Math.Abs(horizontalShift) < 0.1f)
        {
            _logger?.LogDebug("  No shift needed (shift is near zero)");
            return;
        }

        // BFS forward from merge gateway to find all downstream nodes
        var visited = new HashSet<LayoutNode>();
        var queue = new Queue<LayoutNode>();
        // The gateway is only the starting point. It is never added to visited, so it is shifted
        // only if an edge leads back to it and its Layer is above currentLayerRank.
        queue.Enqueue(mergeGateway);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            var outgoingEdges = current.OutgoingEdges.Where(e => !e.IsFeedback).ToList();

            foreach (var edge in outgoingEdges)
            {
                var successor = edge.Target;
                // The visited check means a node reached along several paths, such as both arms of
                // a split, is shifted exactly once.
                if (successor.Layer > currentLayerRank && !visited.Contains(successor))
                {
                    visited.Add(successor);
                    queue.Enqueue(successor);
                }
            }
        }

        _logger?.LogInformation("  Found {Count} downstream nodes to shift", visited.Count);

        // Apply horizontal shift to all downstream nodes
        foreach (var node in visited)
        {
            var oldX = node.X;
            node.X += horizontalShift;
            _logger?.LogDebug("    Shifted {Label} from X={OldX:F1} to X={NewX:F1}",
                node.Label, oldX, node.X);
        }
    }

    /// <summary>
    /// Places artifacts (docs, data objects) near their anchor nodes,
    /// either to the LEFT of the main column or to the RIGHT of the anchor
    /// </summary>
    private void PlaceArtifacts(GraphComponent component, List<LayerInfo> layers, float mainColumnX, float mainColumnWidth)
    {
        var allArtifacts = component.Nodes.Where(n => ArtifactTypes.Contains(n.BpmnElementType)).ToList();

        // SKIP artifacts that are used as containers (have GroupId pointing to them)
        var containerNodeIds = component.Nodes
            .Where(n => !string.IsNullOrEmpty(n.GroupId))
            .Select(n => n.GroupId)
            .Distinct()
            .ToHashSet();

        // Any artifact whose Id appears as another node's GroupId is left where it is.
        foreach (var artifact in allArtifacts)
        {
            // SKIP if this artifact is used as a container
            if (containerNodeIds.Contains(artifact.Id))
            {
                _logger?.LogDebug("Skipping artifact {Label} (type={Type}) - it's used as a container (GroupId)",
                    artifact.Label, artifact.BpmnElementType);
                continue;
            }

            // An artifact with no connected function keeps its X and Layer unchanged.
            var anchor = FindArtifactAnchor(artifact, component);

            if (anchor != null)
            {
                // Determine artifact placement side based on artifact type and edge direction
                bool placeLeft = ShouldPlaceArtifactLeft(artifact, anchor);

                // On the left side, the artifact's right edge sits ArtifactOffset from the column.
                // For example, mainColumnX=200, offset 30 and width 60 give X=110.
                if (placeLeft)
                {
                    // Place artifact to the LEFT of the main column
                    artifact.X = mainColumnX - _config.ArtifactOffset - artifact.Width;
                }
                else
                {
                    // Place artifact to the RIGHT of the anchor
                    artifact.X = (float)(anchor.X + anchor.Width + _config.ArtifactOffset);
                }

                // Assign artifact to same layer as its anchor (will be positioned later)
                artifact.Layer = anchor.Layer;

                _logger?.LogInformation("Placed artifact {Label} ({Type}) at X={X:F2} (mainColumnX={MainX:F2}, anchor={Anchor}, side={Side})",
                    artifact.Label, artifact.BpmnElementType, artifact.X, mainColumnX, anchor.Label, placeLeft ? "LEFT" : "RIGHT");
            }
        }
    }

    /// <summary>
    /// Finds the most relevant Function node connected to this artifact
    /// </summary>
    private LayoutNode FindArtifactAnchor(LayoutNode artifact, GraphComponent component)
    {
        // Look at both incoming and outgoing edges
        var connectedNodes = artifact.IncomingEdges.Select(e => e.Source)
            .Concat(artifact.OutgoingEdges.Select(e => e.Target))
            .Where(n => FunctionTypes.Contains(n.BpmnElementType))
            .ToList();

        // Sources of incoming edges are checked before targets of outgoing ones, in edge order.
        // The first function found wins, and the result is null when there is none.
        return connectedNodes.FirstOrDefault();
    }

    /// <summary>
    /// Determines if an artifact should be placed to the LEFT of the main column
    /// based on artifact type and the direction of its edges to the anchor.
    /// </summary>
    private bool ShouldPlaceArtifactLeft(LayoutNode artifact, LayoutNode anchor)
    {
        // When edges run both ways, the artifact-to-function rule is the one applied.
        var artifactToOutgoingEdge = artifact.OutgoingEdges.Any(e => e.Target == anchor);
        var incomingEdgeFromAnchor = artifact.IncomingEdges.Any(e => e.Source == anchor);

        // Check artifact type to make semantic placement decision
        var artifactType = artifact.BpmnElementType;

        // Always place these to the RIGHT
        if (artifactType.Equals("risk", StringComparison.OrdinalIgnoreCase) ||
            artifactType.Equals("location", StringComparison.OrdinalIgnoreCase) ||
            artifactType.Equals("organizational_unit", StringComparison.OrdinalIgnoreCase) ||
            artifactType.Equals("person", StringComparison.OrdinalIgnoreCase) ||
            artifactType.Equals("role", StringComparison.OrdinalIgnoreCase))
        {
            // These types go to the right whatever the edge direction. All type checks ignore
            // case.
            return false;
        }

        // For other artifacts, use edge direction
        if (artifactToOutgoingEdge)
        {
            // Artifact → Function: data-like inputs go LEFT, everything else RIGHT
            return artifactType.Equals("database", StringComparison.OrdinalIgnoreCase) ||
                   artifactType.Equals("entity", StringComparison.OrdinalIgnoreCase) ||
                   artifactType.Equals("it_system", StringComparison.OrdinalIgnoreCase) ||
                   artifactType.Equals("document", StringComparison.OrdinalIgnoreCase) ||
                   artifactType.Equals("cluster_information", StringComparison.OrdinalIgnoreCase);
        }
        else if (incomingEdgeFromAnchor)
        {
            // Function → Artifact: entities and documents go RIGHT, everything else LEFT
            return !(artifactType.Equals("entity", StringComparison.OrdinalIgnoreCase) ||
                     artifactType.Equals("document", StringComparison.OrdinalIgnoreCase) ||
                     artifactType.Equals("cluster_information", StringComparison.OrdinalIgnoreCase));
        }

        // If no clear direction, decide by type
        _logger?.LogWarning("⚠️ Artifact {Label} ({Type}) has no clear direction to anchor {Anchor}. Using type-based fallback.",
            artifact.Label, artifactType, anchor.Label);
        // In this fallback, product goes left and document goes right, which differs from the
        // direction-based rules.
        return artifactType.Equals("database", StringComparison.OrdinalIgnoreCase) ||
               artifactType.Equals("entity", StringComparison.OrdinalIgnoreCase) ||
               artifactType.Equals("it_system", StringComparison.OrdinalIgnoreCase) ||
               artifactType.Equals("product", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks if 'descendant' is reachable from 'ancestor' following forward edges
    /// </summary>
    private bool IsDescendantOf(LayoutNode descendant, LayoutNode ancestor, GraphComponent component)
    {
        if (descendant == null) return false;
        // A node counts as its own descendant.
        if (descendant == ancestor) return true;

        // BFS from ancestor
        var visited = new HashSet<string>();
        var queue = new Queue<LayoutNode>();
        queue.Enqueue(ancestor);
        // Visited is keyed by Id, so nodes that share an Id are walked only once. Feedback edges
        // are skipped, so a loop never makes an upstream node a descendant.
        visited.Add(ancestor.Id);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            var outgoingEdges = current.OutgoingEdges.Where(e => !e.IsFeedback).ToList();

            foreach (var edge in outgoingEdges)
            {
                var next = edge.Target;
                if (next == descendant)
                {
                    return true;
                }

                if (!visited.Contains(next.Id))
                {
                    visited.Add(next.Id);
                    queue.Enqueue(next);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Phase E: Assign Y coordinates for EPC layout
    /// </summary>
    private void PhaseE_AssignYCoordinates(GraphComponent component, List<LayerInfo> layers)
    {
        _logger?.LogDebug("Phase E: Assigning Y coordinates");

        var currentY = 0f;

        foreach (var layer in layers)
        {
            // Only events, functions and gateways are stacked here, in PositionInLayer order.
            // Artifacts get their Y afterwards.
            var nodesInLayer = layer.Nodes.Where(n =>
                EventTypes.Contains(n.BpmnElementType) ||
                FunctionTypes.Contains(n.BpmnElementType) ||
                GatewayTypes.Contains(n.BpmnElementType))
                .OrderBy(n => n.PositionInLayer)
                .ToList();

            // A layer without flow nodes adds no height, so it leaves no empty gap.
            if (!nodesInLayer.Any()) continue;

            // Check if nodes have different X coordinates (horizontal parallel branches)
            if (nodesInLayer.Count == 1)
            {
                // Single node: place it at the current Y
                nodesInLayer[0].Y = currentY;
                // For example, height 60 with RankGap 40 moves the next layer to Y=100.
                currentY += nodesInLayer[0].Height + _config.RankGap;
            }
            else if (nodesInLayer.Select(n => Math.Round(n.X, 1)).Distinct().Count() > 1)
            {
                // Multiple nodes with DIFFERENT X coordinates → HORIZONTAL parallel branches
                // Place them all at the SAME Y level (all horizontal at same height)
                _logger?.LogInformation("Layer {Rank}: Horizontal layout detected - placing {Count} nodes at same Y={Y:F1}",
                    layer.Rank, nodesInLayer.Count, currentY);

                // X values are compared after rounding to one decimal, so nodes less than about
                // 0.05px apart count as one column and are stacked.
                foreach (var node in nodesInLayer)
                {
                    node.Y = currentY;
                }

                // Move to next layer (add spacing after horizontal layout)
                // Use the MAXIMUM height of nodes in this layer to prevent overlaps
                var maxHeightInLayer = nodesInLayer.Max(n => n.Height);
                // The tallest node sets the step, so no node in this layer overlaps the next
                // layer.
                currentY += maxHeightInLayer + _config.RankGap;
            }
            else
            {
                // Multiple nodes with SAME X coordinate → VERTICAL layout (legacy behavior)
                _logger?.LogInformation("Layer {Rank}: Vertical layout detected - placing {Count} nodes vertically",
                    layer.Rank, nodesInLayer.Count);

                var yPosInLayer = currentY;
                foreach (var node in nodesInLayer)
                {
                    node.Y = yPosInLayer;
                    yPosInLayer += node.Height + _config.NodeGapY;
                }

                // Move to next layer
                currentY = yPosInLayer - _config.NodeGapY + _config.RankGap;
            }
        }

        // Place artifacts vertically
        PlaceArtifactsVertically(component);

        // Place isolated nodes after the last layer
        PlaceIsolatedNodes(component, currentY);
    }
}

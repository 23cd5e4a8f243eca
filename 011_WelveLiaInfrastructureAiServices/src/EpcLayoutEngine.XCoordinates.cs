using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.Infrastructure.Ai.Models.Layout;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

/// <summary>
/// EPC layout engine optimized for Event-driven Process Chains
/// </summary>
public partial class EpcLayoutEngine
{
    /// <summary>
    /// Works in two passes. The first finds the widest layer that must be spread horizontally. The
    /// second places every flow node inside a column that starts at artifactPlacementSpace and is
    /// mainColumnWidth wide.
    /// </summary>
    private void PhaseD_AssignXCoordinates(GraphComponent component, List<LayerInfo> layers)
    {
        _logger?.LogDebug("Phase D: Assigning X coordinates");

        // Count flow nodes for debugging
        var flowNodes = component.Nodes.Where(n => EventTypes.Contains(n.BpmnElementType) || FunctionTypes.Contains(n.BpmnElementType) || GatewayTypes.Contains(n.BpmnElementType)).ToList();
        // Falls back to 120px when the component has no event, function or gateway.
        float maxFlowNodeWidth = flowNodes.Any() ? flowNodes.Max(n => n.Width) : 120f;

        // Pre-calculate width needed for artifacts placed left of their anchor
        var rightSideArtifacts = component.Nodes
            .Where(n => ArtifactTypes.Contains(n.BpmnElementType))
            .Where(a => 
            {
                var anchor = FindArtifactAnchor(a, component);
                // Only artifacts with a resolved anchor that ShouldPlaceArtifactLeft accepts
                // reserve space at the left edge.
                return anchor != null && ShouldPlaceArtifactLeft(a, anchor);
            })
            .ToList();
        
        float maxRightSideArtifactWidth = rightSideArtifacts.Any() ? rightSideArtifacts.Max(n => n.Width) : 0f;
        // For example, the widest left artifact at 150px with a 20px offset reserves 170px. With
        // none, the column starts at X = 0.
        float artifactPlacementSpace = maxRightSideArtifactWidth > 0 ? maxRightSideArtifactWidth + _config.ArtifactOffset : 0f;

        float mainColumnWidth = maxFlowNodeWidth;  // Base width from flow nodes
        
        // First pass: Check ALL layers to find the maximum width needed
        foreach (var layer in layers)
        {
            var layerFlowNodes = layer.Nodes
                .Where(n => flowNodes.Contains(n))
                .OrderBy(n => n.PositionInLayer)
                .ToList();
            
            // A layer with zero or one flow node is never widened.
            if (layerFlowNodes.Count <= 1) continue; // Single nodes don't need expansion

            bool hasSplits = false;
            bool hasMerges = false;

            // Check for SPLIT: previous layer has gateways with multiple outgoing edges to current layer
            if (layer.Rank > 0)
            {
                // Indexing by Rank - 1 and Rank + 1 assumes layers[i].Rank == i for every layer.
                foreach (var gateway in layers[layer.Rank - 1].Nodes.Where(n => GatewayTypes.Contains(n.BpmnElementType)))
                {
                    // Feedback edges are ignored. Distinct makes several edges to the same target
                    // count once.
                    var outgoingTargets = gateway.OutgoingEdges
                        .Where(e => !e.IsFeedback && e.Target.Layer == layer.Rank)
                        .Select(e => e.Target)
                        .Distinct()
                        .ToList();
                    
                    if (outgoingTargets.Count > 1)
                    {
                        hasSplits = true;
                        break;
                    }
                }
            }

            // Check for MERGE: next layer has gateways with multiple incoming edges from current layer
            if (layer.Rank < layers.Count - 1)
            {
                foreach (var gateway in layers[layer.Rank + 1].Nodes.Where(n => GatewayTypes.Contains(n.BpmnElementType)))
                {
                    var incomingSources = gateway.IncomingEdges
                        .Where(e => !e.IsFeedback && e.Source.Layer == layer.Rank)
                        .Select(e => e.Source)
                        .Distinct()
                        .ToList();
                    
                    if (incomingSources.Count > 1)
                    {
                        hasMerges = true;
                        break;
                    }
                }
            }

            // If this layer needs horizontal arrangement, adjust mainColumnWidth accordingly
            if ((hasSplits || hasMerges) && layerFlowNodes.Count > 1)
            {
                // For example, nodes of 100, 120 and 100px with a 40px gap need 320 + 2 * 40 =
                // 400px.
                float layerTotalWidth = layerFlowNodes.Sum(branchNode =>
                {
                    var rightBranchArtifacts = GetRightSideBranchArtifacts(branchNode, layer.Rank, component);
                    return branchNode.Width + (rightBranchArtifacts.Any() ? _config.ArtifactOffset + rightBranchArtifacts.Max(a => a.Width) : 0f);
                }) + (layerFlowNodes.Count - 1) * _config.NodeGapX;
                
                // Like the second pass, each branch counts its right-side artifacts, so the
                // branch row fits within mainColumnWidth.
                mainColumnWidth = Math.Max(mainColumnWidth, layerTotalWidth);
                _logger?.LogDebug("Layer {Rank}: horizontal layout needs {Width:F1}px, updating mainColumnWidth", 
                    layer.Rank, layerTotalWidth);
            }
        }
        
        _logger?.LogInformation("Final mainColumnWidth: {Width:F1}px (base: {BaseWidth:F1}px)", 
            mainColumnWidth, maxFlowNodeWidth);

        // Second pass: Assign positions based on the calculated mainColumnWidth
        foreach (var layer in layers)
        {
            var layerFlowNodes = layer.Nodes
                .Where(n => flowNodes.Contains(n))
                .OrderBy(n => n.PositionInLayer)
                .ToList();

            // Check if previous layer has gateways with multiple outgoing edges to current layer (SPLIT)
            bool hasSplits = false;
            // These checks must match the first pass. Otherwise a layer could be spread out
            // without the column having been widened for it.
            if (layer.Rank > 0)
            {
                foreach (var gateway in layers[layer.Rank - 1].Nodes.Where(n => GatewayTypes.Contains(n.BpmnElementType)))
                {
                    var outgoingTargets = gateway.OutgoingEdges
                        .Where(e => !e.IsFeedback && e.Target.Layer == layer.Rank)
                        .Select(e => e.Target)
                        .Distinct()
                        .ToList();
                    
                    if (outgoingTargets.Count > 1)
                    {
                        hasSplits = true;
                        _logger?.LogInformation(
                            "✓ SPLIT detected: Gateway '{GatewayLabel}' (type={Type}) has {Count} outgoing edges to layer {Layer} → triggers HORIZONTAL layout", 
                            gateway.Label, gateway.BpmnElementType, outgoingTargets.Count, layer.Rank);
                        
                        // Debug: show which nodes are being split to
                        _logger?.LogDebug("  Split successors: {Successors}", 
                            string.Join(", ", outgoingTargets.Select(s => $"{s.Label} ({s.BpmnElementType})")));
                        break;
                    }
                }
            }

            // Check if next layer has gateways with multiple incoming edges from current layer (MERGE)
            bool hasMerges = false;
            if (layer.Rank < layers.Count - 1)
            {
                foreach (var gateway in layers[layer.Rank + 1].Nodes.Where(n => GatewayTypes.Contains(n.BpmnElementType)))
                {
                    var incomingSources = gateway.IncomingEdges
                        .Where(e => !e.IsFeedback && e.Source.Layer == layer.Rank)
                        .Select(e => e.Source)
                        .Distinct()
                        .ToList();
                    
                    if (incomingSources.Count > 1)
                    {
                        hasMerges = true;
                        _logger?.LogInformation(
                            "✓ MULTIPLE PREDECESSORS detected: {Count} nodes in layer {Layer} lead to Gateway '{GatewayLabel}' (type={Type}) in layer {NextLayer} → triggers HORIZONTAL layout", 
                            incomingSources.Count, layer.Rank, gateway.Label, gateway.BpmnElementType, layer.Rank + 1);
                        
                        // Debug: show which predecessors are leading to this gateway
                        _logger?.LogDebug("  Predecessors: {Predecessors}", 
                            string.Join(", ", incomingSources.Select(s => $"{s.Label} ({s.BpmnElementType})")));
                        break;
                    }
                }
            }

            // Check if current layer has gateways with multiple incoming edges from different layers (MERGE)
            bool isGatewayMerge = false;
            Ai.Models.Layout.LayoutNode? mergeGateway = null;
            if (layerFlowNodes.Count > 0)
            {
                // Sources from any earlier layer count, not just the previous one. Only the first
                // matching gateway in the layer is used.
                foreach (var node in layerFlowNodes.Where(n => GatewayTypes.Contains(n.BpmnElementType)))
                {
                    var incomingSources = node.IncomingEdges
                        .Where(e => !e.IsFeedback && e.Source.Layer < layer.Rank)
                        .Select(e => e.Source)
                        .Distinct()
                        .ToList();
                    
                    if (incomingSources.Count > 1)
                    {
                        isGatewayMerge = true;
                        mergeGateway = node;
                        _logger?.LogInformation(
                            "✓ MERGE detected: Gateway '{GatewayLabel}' (type={Type}) has {Count} incoming edges from layers < {Layer} → triggers horizontal SHIFT", 
                            node.Label, node.BpmnElementType, incomingSources.Count, layer.Rank);
                        
                        _logger?.LogDebug("  Merge sources: {Sources}", 
                            string.Join(", ", incomingSources.Select(s => $"{s.Label} ({s.BpmnElementType}) at layer {s.Layer}")));
                        break;
                    }
                }
            }

            // Handle horizontal arrangement for splits or multiple predecessors
            if ((hasSplits || hasMerges) && layerFlowNodes.Count > 1)
            {
                _logger?.LogInformation("Layer {Rank}: Detected {Count} branches from gateway split or multiple predecessors to gateway", 
                    layer.Rank, layerFlowNodes.Count);
                
                // Calculate widths for each branch including its artifacts
                var branchWidths = new List<(Ai.Models.Layout.LayoutNode Node, float TotalWidth)>();
                
                foreach (var branchNode in layerFlowNodes)
                {
                    float branchTotalWidth = branchNode.Width;
                    
                    var rightSideBranchArtifacts = GetRightSideBranchArtifacts(branchNode, layer.Rank, component);
                    
                    if (rightSideBranchArtifacts.Any())
                    {
                        float maxArtifactWidth = rightSideBranchArtifacts.Max(a => a.Width);
                        // For example, a 100px node with an 80px artifact and a 20px offset
                        // gets a 200px slot.
                        branchTotalWidth += _config.ArtifactOffset + maxArtifactWidth;
                        _logger?.LogDebug("  Branch {Label}: base={BaseW:F1}px + rightArtifacts={ArtW:F1}px = {TotalW:F1}px", 
                            branchNode.Label, branchNode.Width, maxArtifactWidth + _config.ArtifactOffset, branchTotalWidth);
                    }
                    
                    branchWidths.Add((branchNode, branchTotalWidth));
                }
                
                // Calculate total width needed for all branches
                float totalBranchRowWidth = branchWidths.Sum(b => b.TotalWidth) + (branchWidths.Count - 1) * _config.NodeGapX;
                
                // Center the branch row around the main column center
                // Special case: If NEXT layer has gateway with multiple predecessors,
                // center around the future gateway position
                float centerX;
                // Every path here gives the same center, artifactPlacementSpace + mainColumnWidth
                // / 2. The next layer's merge gateway stays centered when this layer is spread
                // out, so the row stays symmetric beneath it.
                if (hasMerges && layer.Rank < layers.Count - 1)
                {
                    var nextLayerGateway = layers[layer.Rank + 1].Nodes
                        .Where(n => GatewayTypes.Contains(n.BpmnElementType))
                        .FirstOrDefault(gw => 
                            gw.IncomingEdges.Where(e => !e.IsFeedback && e.Source.Layer == layer.Rank)
                                .Select(e => e.Source).Distinct().Count() > 1);
                    
                    if (nextLayerGateway != null)
                    {
                        // Center around gateway position that results from mainColumnWidth calculation
                        centerX = artifactPlacementSpace + mainColumnWidth / 2f;
                        
                        _logger?.LogInformation("  Centering {Count} predecessor nodes around future gateway position: {CenterX:F1}", 
                            layerFlowNodes.Count, centerX);
                    }
                    else
                    {
                        centerX = artifactPlacementSpace + mainColumnWidth / 2f; // Default: center in mainColumnWidth
                    }
                }
                else
                {
                    centerX = artifactPlacementSpace + mainColumnWidth / 2f; // Center gateway in mainColumnWidth
                }
                
                // For example, with 170px reserved and a 400px column, the center is 370. A 400px
                // row then starts at 370 - 200 = 170.
                float startX = centerX - (totalBranchRowWidth / 2f);
                
                // Position each branch horizontally
                for (int calcIdx = 0; calcIdx < branchWidths.Count; calcIdx++)
                {
                    var branchNode = branchWidths[calcIdx].Node;
                    var branchTotalWidth = branchWidths[calcIdx].TotalWidth;
                    
                    // Position the main branch node centered in its allocated space
                    branchNode.X = startX + (branchTotalWidth - branchNode.Width) / 2f;
                    
                    _logger?.LogInformation("  Branch {Index} ({Label}): positioned at X={X:F1} (branch width={Width:F1}px)", 
                        calcIdx, branchNode.Label, branchNode.X, branchTotalWidth);
                    
                    // Steps past this slot and one gap, so slots never overlap.
                    startX += branchTotalWidth + _config.NodeGapX;
                }
            }
            else if (isGatewayMerge && mergeGateway != null)
            {
                _logger?.LogInformation("Layer {Rank}: Processing gateway MERGE for {GatewayLabel}", layer.Rank, mergeGateway.Label);
                var incomingSourceNodes = mergeGateway.IncomingEdges
                    .Where(e => !e.IsFeedback && e.Source.Layer < layer.Rank)
                    .Select(e => e.Source)
                    .Distinct()
                    .ToList();

                // Check if the previous layer was horizontally arranged (e.g. a split)
                bool prevLayerIsHorizontal = false;
                if (layer.Rank > 0)
                {
                    var prevNodes = layers[layer.Rank - 1].Nodes.Where(n => EventTypes.Contains(n.BpmnElementType) || FunctionTypes.Contains(n.BpmnElementType) || GatewayTypes.Contains(n.BpmnElementType)).ToList();
                    // Relies on layers being visited in rank order, so the previous layer already
                    // has its X from this pass. Rounding to one decimal keeps float noise from
                    // counting as two columns.
                    if (prevNodes.Count > 1 && prevNodes.Select(n => Math.Round(n.X, 1)).Distinct().Count() > 1)
                    {
                        prevLayerIsHorizontal = true;
                    }
                }

                float targetX;
                if (prevLayerIsHorizontal)
                {
                    // Previous layer is horizontal: keep gateway centered
                    targetX = artifactPlacementSpace + (mainColumnWidth - mergeGateway.Width) / 2f;
                    _logger?.LogInformation("  Gateway MERGE: previous layer was horizontal → keeping gateway CENTERED at X={TargetX:F1}", 
                        targetX);
                }
                else
                {
                    // Determine if the connector comes from left or right
                    float avgSourceX = (float)incomingSourceNodes.Average(n => n.CenterX);
                    
                    // A source average exactly on the column center counts as coming from the
                    // right.
                    if (avgSourceX < artifactPlacementSpace + mainColumnWidth / 2f)
                    {
                        // The gateway goes to the quarter mark. For example, with no reserved
                        // space, a 400px column and a 50px gateway, it lands at 100 - 25 = 75. The
                        // right case gives 300 - 25 = 275, and centered would be 175.
                        targetX = artifactPlacementSpace + mainColumnWidth / 4f - mergeGateway.Width / 2f;
                        _logger?.LogInformation("  Gateway MERGE: connectors entering from LEFT (avgSourceX={AvgX:F1}), shifting gateway LEFT to X={TargetX:F1}", 
                            avgSourceX, targetX);
                    }
                    else
                    {
                        targetX = artifactPlacementSpace + 3f * mainColumnWidth / 4f - mergeGateway.Width / 2f;
                        _logger?.LogInformation("  Gateway MERGE: connectors entering from RIGHT (avgSourceX={AvgX:F1}), shifting gateway RIGHT to X={TargetX:F1}", 
                            avgSourceX, targetX);
                    }
                }

                mergeGateway.X = targetX;
                
                // Position other nodes in the layer centered
                foreach (var node in layerFlowNodes.Where(n => n != mergeGateway))
                {
                    // Other flow nodes in a merge layer stay centered, unaffected by the gateway
                    // shift.
                    node.X = artifactPlacementSpace + (mainColumnWidth - node.Width) / 2f;
                }
                
                // Shift all downstream nodes
                float offset = targetX - (artifactPlacementSpace + (mainColumnWidth - mergeGateway.Width) / 2f);
                ShiftDownstreamNodes(mergeGateway, offset, component, layers, layer.Rank);
            }
            else
            {
                // Center all nodes in the layer in the mainColumnWidth
                foreach (var node in layerFlowNodes)
                {
                    node.X = artifactPlacementSpace + (mainColumnWidth - node.Width) / 2f;
                }
            }
        }

        // Check for centered flow nodes (single edges) and align them with their neighbors
        AlignSingleEdgeNodes(component, layers, flowNodes, artifactPlacementSpace, mainColumnWidth);

        // Place artifacts
        PlaceArtifacts(component, layers, artifactPlacementSpace, mainColumnWidth);
    }

    /// <summary>
    /// Artifacts that belong to THIS branch (connected to this node or its descendants) and are
    /// placed to the right of their anchor.
    /// </summary>
    private List<Ai.Models.Layout.LayoutNode> GetRightSideBranchArtifacts(Ai.Models.Layout.LayoutNode branchNode, int layerRank, GraphComponent component)
    {
        return component.Nodes
            .Where(n => ArtifactTypes.Contains(n.BpmnElementType) && n.Layer >= layerRank)
            .Where(n =>
            {
                var anchor = FindArtifactAnchor(n, component);
                return (anchor == branchNode || IsDescendantOf(anchor, branchNode, component))
                    && anchor != null && !ShouldPlaceArtifactLeft(n, anchor);
            })
            .ToList();
    }
}

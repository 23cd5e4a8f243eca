using Microsoft.Extensions.Logging;
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

/// <summary>
/// Iterative layout engine for EPC diagrams using layered graph drawing.
/// </summary>
public partial class EpcLayoutEngine
{
    // ---- Phase C: Ranking ----

    private List<LayerInfo> PhaseC_Ranking(GraphComponent component)
    {
        _logger?.LogDebug("Phase C: Ranking nodes");

        var ranks = new Dictionary<string, int>();
        var layers = new List<LayerInfo>();

        // Artifacts are excluded from ranking to prevent them from influencing flow-node ranks.
        // They will be assigned to the layer of their highest-ranked connected flow-node later.
        var flowNodes = component.Nodes.Where(n => !ArtifactTypes.Contains(n.BpmnElementType)).ToList();

        // Find roots: StartEvents, or nodes with no incoming flow edges
        var startEvents = flowNodes.Where(n => EventTypes.Contains(n.BpmnElementType)
            && n.IncomingEdges.Count(e => !e.IsFeedback && IsFlowEdge(e)) == 0).ToList();

        if (startEvents.Count == 0)
        {
            startEvents = flowNodes.Where(n => n.IncomingEdges.Count(e => !e.IsFeedback && IsFlowEdge(e)) == 0).ToList();
            _logger?.LogWarning("No event roots found - using {Count} nodes without incoming edges", startEvents.Count);
        }

        // If still no roots, pick any node as fallback to ensure we have ranked rows
        if (startEvents.Count == 0 && flowNodes.Count > 0)
        {
            startEvents.Add(flowNodes[0]);
            _logger?.LogWarning("No roots at all - using first node {NodeId} ({NodeType}) as fallback",
                flowNodes[0].Id, flowNodes[0].BpmnElementType);
        }

        // BFS from roots assigning ranks
        var queue = new Queue<LayoutNode>();
        var inDegree = new Dictionary<string, int>(); // for Kahn's algorithm

        // Initialize in-degree
        foreach (var node in flowNodes)
        {
            // This uses the same edge filter as the traversal below, so a count reaches zero
            // exactly when every counted predecessor has been dequeued.
            var degree = node.IncomingEdges.Count(e => !e.IsFeedback && IsFlowEdge(e));
            inDegree[node.Id] = degree;

            // Every node with zero counted in-degree seeds the traversal at rank 0, whatever its
            // type.
            if (degree == 0)
            {
                queue.Enqueue(node);
                ranks[node.Id] = 0;
                _logger?.LogDebug("Initial root: {NodeId} ({NodeType}) -> Rank 0", node.Id, node.BpmnElementType);
            }
        }

        // BFS processing
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            var currentRank = ranks[current.Id];

            foreach (var edge in current.OutgoingEdges.Where(e => !e.IsFeedback && IsFlowEdge(e)))
            {
                var target = edge.Target;
                var targetId = target.Id;

                if (!ranks.ContainsKey(targetId))
                {
                    ranks[targetId] = currentRank + 1;
                }
                else
                {
                    // Taking the maximum gives each node its longest-path distance from a root, so
                    // it always lands after every non-feedback predecessor. Example: reached at
                    // ranks 1 and 3, the node gets rank 4.
                    ranks[targetId] = Math.Max(ranks[targetId], currentRank + 1);
                }

                inDegree[targetId]--;
                if (inDegree[targetId] == 0)
                {
                    queue.Enqueue(target);
                }
            }
        }

        // Handle remaining nodes (cycles) with a fallback rank
        foreach (var node in flowNodes)
        {
            // Nodes on a cycle not broken by feedback edges never reach in-degree zero, so they
            // are never dequeued and end up here.
            if (!ranks.ContainsKey(node.Id))
            {
                _logger?.LogWarning("Unranked flow node {NodeId} ({NodeType}) - fallback rank 0",
                    node.Id, node.BpmnElementType);
                ranks[node.Id] = 0;
            }
        }

        // Targeted scheduling for source nodes.
        // A node without incoming flow edges is moved down to the rank just before its earliest target.
        foreach (var node in flowNodes)
        {
            var incomingFlow = node.IncomingEdges
                .Where(e => !e.IsFeedback && IsFlowEdge(e))
                .ToList();
            if (incomingFlow.Count > 0)
                continue;

            // Targets without a rank yet, such as artifacts, become -1 and are dropped.
            var targetsRanked = node.OutgoingEdges
                .Where(e => !e.IsFeedback && IsFlowEdge(e))
                .Select(e => ranks.TryGetValue(e.Target.Id, out var r) ? r : -1)
                .Where(r => r >= 0)
                .ToList();

            if (targetsRanked.Count <= 0)
                continue;

            var earliestTarget = targetsRanked.Min();
            // The clamp keeps the rank non-negative when the earliest target sits at rank 0, for
            // example a cycle node given the fallback rank.
            var idealRank = Math.Max(0, earliestTarget - 1);

            // This only ever moves a source later, never earlier. Example: a source at rank 0
            // whose earliest target is at rank 4 moves to rank 3.
            if (idealRank > ranks[node.Id])
            {
                _logger?.LogInformation(
                    "Tight scheduling: {NodeId} ({NodeType}) ранг {OldRank} → {NewRank} (цель на ранге {TargetRank})",
                    node.Id, node.BpmnElementType, ranks[node.Id], idealRank, earliestTarget);
                ranks[node.Id] = idealRank;
            }
        }

        // Final fallback: Assign any artifacts (Datastore, TextAnnotation) to the highest rank
        // among their connected nodes so they don't fall out of the layout structure
        foreach (var node in component.Nodes.Where(n => ArtifactTypes.Contains(n.BpmnElementType)))
        {
            // Artifacts go to the highest rank among connected nodes
            var maxConnectedRank = 0;
            foreach (var edge in node.OutgoingEdges.Concat(node.IncomingEdges))
            {
                // A neighbouring artifact counts only if it was handled earlier in this loop; an
                // artifact with no ranked neighbour stays at rank 0.
                var other = edge.Source.Id == node.Id ? edge.Target : edge.Source;
                if (ranks.TryGetValue(other.Id, out var r))
                {
                    maxConnectedRank = Math.Max(maxConnectedRank, r);
                }
            }
            ranks[node.Id] = maxConnectedRank;
        }

        // Create layer objects
        var maxRank = ranks.Values.DefaultIfEmpty(0).Max();
        // Every rank from 0 to the maximum gets a layer, so layers[rank] can be indexed directly
        // by rank.
        for (int r = 0; r <= maxRank; r++)
        {
            layers.Add(new LayerInfo { Rank = r });
        }

        foreach (var node in component.Nodes)
        {
            // By this point every node has a rank: flow nodes from the traversal or the fallback,
            // and artifacts from the loop above.
            var rank = ranks[node.Id];
            layers[rank].Nodes.Add(node);
            node.Layer = rank;
        }

        _logger?.LogInformation("Phase C: Created {LayerCount} layers", layers.Count);

        // Debug: Log nodes per layer to detect parallel column issue
        for (int r = 0; r < layers.Count; r++)
        {
            var flowNodesInLayer = layers[r].Nodes.Where(n =>
                EventTypes.Contains(n.BpmnElementType) || FunctionTypes.Contains(n.BpmnElementType) || GatewayTypes.Contains(n.BpmnElementType)).ToList();
            if (flowNodesInLayer.Any())
            {
                _logger?.LogInformation("  Layer {Rank}: {FlowCount} flow-nodes: {Nodes}", r, flowNodesInLayer.Count,
                    string.Join(", ", flowNodesInLayer.Select(n => $"{n.Id} ({n.BpmnElementType})")));

                if (flowNodesInLayer.Count > 1)
                {
                    _logger?.LogWarning("  WARNING: Layer {Rank} has {Count} flow-nodes - they will be placed vertically", r, flowNodesInLayer.Count);
                }
            }
        }

        return layers;
    }
}

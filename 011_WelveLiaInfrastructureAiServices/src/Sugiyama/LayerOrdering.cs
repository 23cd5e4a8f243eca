/*
 * Reduces edge crossings in a layered graph by reordering nodes inside each layer with repeated
 * barycenter sweeps. Each iteration sorts the layers top to bottom against the layer above, then
 * bottom to top against the layer below, counts crossings over the whole graph and snapshots the
 * order whenever the count drops. The best snapshot, which may be the starting order, is written
 * back at the end, so the result never has more crossings than the input as CountTotalCrossings
 * measures them. Feedback edges and edges reaching past the adjacent reference layer take no part
 * in the sorting.
 */
namespace WelveLia.Infrastructure.Ai.Services.Layout.Sugiyama;

using System.Collections.Generic;
using System.Linq;
using WelveLia.Infrastructure.Ai.Models.Layout;

public class LayerOrdering
{
    public void OptimizeOrdering(LayoutGraph graph)
    {
        if (graph.Layers.Count < 2)
            return;

        // With zero iterations the starting order is simply restored.
        int maxIterations = graph.Config.MaxOrderingIterations;

        // Save initial ordering
        var bestOrdering = SaveCurrentOrdering(graph);
        var bestCrossings = graph.CountTotalCrossings();

        for (int iteration = 0; iteration < maxIterations; iteration++)
        {
            // One barycenter downward pass
            for (int i = 1; i < graph.Layers.Count; i++)
            {
                OrderLayerByBarycenter(graph.Layers[i], graph.Layers[i - 1], isDownwardPass: true);
            }

            // One barycenter upward pass
            for (int i = graph.Layers.Count - 2; i >= 0; i--)
            {
                OrderLayerByBarycenter(graph.Layers[i], graph.Layers[i + 1], isDownwardPass: false);
            }

            // Check for improvements
            var currentCrossings = graph.CountTotalCrossings();

            // Only a strict drop replaces the snapshot, so among equal counts the earliest
            // ordering is kept.
            if (currentCrossings < bestCrossings)
            {
                bestCrossings = currentCrossings;
                bestOrdering = SaveCurrentOrdering(graph);
            }

            // Zero crossings cannot be improved, so the remaining iterations are skipped.
            if (currentCrossings == 0)
            {
                // No crossings - optimal solution found
                break;
            }
        }

        RestoreOrdering(graph, bestOrdering);
    }

    private void OrderLayerByBarycenter(LayoutLayer currentLayer, LayoutLayer referenceLayer, bool isDownwardPass)
    {
        if (currentLayer.Nodes.Count <= 1)
            return;

        var nodeWeights = new Dictionary<LayoutNode, double>();

        foreach (var node in currentLayer.Nodes)
        {
            var relevantEdges = isDownwardPass
                ? node.IncomingEdges.Where(e => !e.IsFeedback && e.Source.Layer == referenceLayer.Index)
                : node.OutgoingEdges.Where(e => !e.IsFeedback && e.Target.Layer == referenceLayer.Index);

            var connectedNodes = isDownwardPass
                ? relevantEdges.Select(e => e.Source).ToList()
                : relevantEdges.Select(e => e.Target).ToList();

            // Nodes with no edge to the reference layer get float.MaxValue and sink to the end;
            // OrderBy is stable, so they keep their relative order.
            if (connectedNodes.Count == 0)
            {
                // Node without connections - put at the end
                nodeWeights[node] = float.MaxValue;
            }
            else
            {
                // Calculate barycenter as average position of connected nodes
                var avgPosition = connectedNodes.Average(n => n.PositionInLayer);
                // Neighbors at positions 0 and 3 give weight 1.5, which places the node between
                // nodes weighted 1 and 2.
                nodeWeights[node] = avgPosition;
            }
        }

        // Reorder nodes by weight
        var sortedNodes = currentLayer.Nodes.OrderBy(n => nodeWeights[n]).ToList();

        // Update positions in layer
        currentLayer.Nodes.Clear();
        // PositionInLayer must be rewritten here because the next layer in the sweep computes its
        // weights from these indices.
        for (int i = 0; i < sortedNodes.Count; i++)
        {
            sortedNodes[i].PositionInLayer = i;
            currentLayer.Nodes.Add(sortedNodes[i]);
        }
    }

    private void OrderLayerByMedian(LayoutLayer currentLayer, LayoutLayer referenceLayer, bool isDownwardPass)
    {
        if (currentLayer.Nodes.Count <= 1)
            return;

        var nodeWeights = new Dictionary<LayoutNode, float>();

        foreach (var node in currentLayer.Nodes)
        {
            var relevantEdges = isDownwardPass
                ? node.IncomingEdges.Where(e => !e.IsFeedback && e.Source.Layer == referenceLayer.Index)
                : node.OutgoingEdges.Where(e => !e.IsFeedback && e.Target.Layer == referenceLayer.Index);

            var connectedPositions = isDownwardPass
                ? relevantEdges.Select(e => e.Source.PositionInLayer).OrderBy(p => p).ToList()
                : relevantEdges.Select(e => e.Target.PositionInLayer).OrderBy(p => p).ToList();

            if (connectedPositions.Count == 0)
            {
                nodeWeights[node] = float.MaxValue;
            }
            else
            {
                // Calculate median
                var median = connectedPositions.Count % 2 == 0
                    ? (connectedPositions[(connectedPositions.Count / 2) - 1] + connectedPositions[connectedPositions.Count / 2]) / 2f
                    : connectedPositions[connectedPositions.Count / 2];

                nodeWeights[node] = median;
            }
        }

        // Reorder nodes by weight
        var sortedNodes = currentLayer.Nodes.OrderBy(n => nodeWeights[n]).ToList();

        currentLayer.Nodes.Clear();
        for (int i = 0; i < sortedNodes.Count; i++)
        {
            sortedNodes[i].PositionInLayer = i;
            currentLayer.Nodes.Add(sortedNodes[i]);
        }
    }

    private Dictionary<int, List<string>> SaveCurrentOrdering(LayoutGraph graph)
    {
        var ordering = new Dictionary<int, List<string>>();
        foreach (var layer in graph.Layers)
        {
            // The snapshot stores node IDs rather than the list itself, since every sweep clears
            // and refills the live layer lists.
            ordering[layer.Index] = layer.Nodes.Select(n => n.Id).ToList();
        }
        return ordering;
    }

    private void RestoreOrdering(LayoutGraph graph, Dictionary<int, List<string>> ordering)
    {
        foreach (var layer in graph.Layers)
        {
            if (ordering.ContainsKey(layer.Index))
            {
                var nodeIds = ordering[layer.Index];
                // Node IDs within a layer must be unique or ToDictionary throws; a node whose ID
                // is absent from the snapshot is not added back to the rebuilt layer.
                var nodeDict = layer.Nodes.ToDictionary(n => n.Id, n => n);

                layer.Nodes.Clear();
                for (int i = 0; i < nodeIds.Count; i++)
                {
                    var nodeId = nodeIds[i];
                    if (nodeDict.TryGetValue(nodeId, out var node))
                    {
                        node.PositionInLayer = i;
                        layer.Nodes.Add(node);
                    }
                }
            }
        }
    }
}

/*
 * Assigns each node of a layout graph to a layer for Sugiyama-style drawing. It does this in three
 * passes that must run in order. Longest-path layering places every node one layer below its
 * deepest non-feedback predecessor. Dummy insertion then splits each non-feedback edge that spans
 * more than one layer into a chain of one-layer segments. Finally, the nodes are grouped into
 * LayoutLayer lists by index. Feedback edges take no part in any of the layer math.
 */
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Sugiyama;
public class SugiyamaLayering
{
    public void AssignLayers(
        LayoutGraph graph)
    {
        // Dummy insertion reads the layers computed here, and CreateLayers needs the dummies'
        // layers, so these calls cannot be reordered.
        ComputeLongestPathLayering(graph);
        InsertDummyNodes(graph);
        CreateLayers(graph);
    }

    private void ComputeLongestPathLayering(
        LayoutGraph graph)
    {
        // Инициализируем все слои = 0
        foreach (LayoutNode node in graph.Nodes)
            node.Layer = 0;

        // Обрабатываем в топологическом порядке
        List<LayoutNode> sorted =
            TopologicalSort(graph);

        // Topological order guarantees that every non-feedback source already has its final layer
        // when its target is processed.
        foreach (LayoutNode node in sorted)
        {
            // Если нет входящих рёбер — корень слоя 0
            if (node.IncomingEdges.Count == 0 ||
                node.IncomingEdges.All(e =>
                    e.IsFeedback))
            {
                // A node whose incoming edges are all feedback edges is treated as a root.
                node.Layer = 0;
                continue;
            }

            // Слой = максимальный слой всех источников + 1
            // Обратные рёбра (feedback) не учитываем
            int maxSourceLayer =
                node.IncomingEdges
                    .Where(e => !e.IsFeedback)
                    .Max(e => e.Source.Layer);

            // For example, with A→B, B→C and A→C, A is 0, B is 1 and C is max(0, 1) + 1 = 2.
            node.Layer = maxSourceLayer + 1;
        }
    }

    /// <summary>
    /// Топологическая сортировка графа
    /// </summary>
    private List<LayoutNode> TopologicalSort(
        LayoutGraph graph)
    {
        // Each node is inserted at the front once all its descendants are finished, which gives
        // reverse postorder, a valid topological order.
        List<LayoutNode> result =
            new List<LayoutNode>();
        HashSet<string> visited =
            new HashSet<string>();
        HashSet<string> onPath =
            new HashSet<string>();

        // This is a depth-first search. A node still in onPath is on the current path, so reaching
        // it again means a cycle of non-feedback edges.
        void Visit(LayoutNode node)
        {
            if (onPath.Contains(node.Id))
                throw new InvalidOperationException(
                    "Graph has cycles that are not " +
                    "marked as feedback!");

            // A finished node is skipped, so shared descendants are visited only once.
            if (visited.Contains(node.Id))
                return;

            onPath.Add(node.Id);

            foreach (LayoutEdge edge in
                node.OutgoingEdges
                    .Where(e => !e.IsFeedback))
            {
                Visit(edge.Target);
            }

            onPath.Remove(node.Id);
            visited.Add(node.Id);
            result.Insert(0, node);
        }

        // The search starts only from non-dummy nodes.
        foreach (LayoutNode node in
            graph.Nodes.Where(n => !n.IsDummy))
        {
            if (!visited.Contains(node.Id))
                Visit(node);
        }

        return result;
    }

    /// <summary>
    /// Вставляет фиктивные узлы для длинных рёбер
    /// </summary>
    private void InsertDummyNodes(
        LayoutGraph graph)
    {
        // The loop adds segments to graph.Edges and removes the original edges from it, so it
        // walks a copy taken beforehand.
        List<LayoutEdge> edgesToProcess =
            graph.Edges.ToList();

        foreach (LayoutEdge edge in edgesToProcess)
        {
            if (edge.IsFeedback)
                continue;

            int span = edge.Target.Layer -
                       edge.Source.Layer;

            // Edges spanning one layer or less need no dummies.
            if (span <= 1)
                continue;

            // Помечаем ребро как длинное
            edge.IsLongSpan = true;

            // Разбиваем на цепочку рёбер
            // через фиктивные узлы
            LayoutNode prev = edge.Source;

            // For example, an edge from layer 1 to layer 4 gets dummies at layers 2 and 3 and
            // becomes three segments.
            for (int layer = edge.Source.Layer + 1;
                 layer < edge.Target.Layer;
                 layer++)
            {
                // The dummy takes the pool and lane of the edge's source.
                LayoutNode dummy = new LayoutNode
                {
                    Id = $"dummy_{Guid.NewGuid()}",
                    Type = NodeType.Task,
                    BpmnElementType = "dummy",
                    Label = string.Empty,
                    Width = 10,
                    Height = 10,
                    Layer = layer,
                    IsDummy = true,
                    PoolId = edge.Source.PoolId,
                    LaneId = edge.Source.LaneId
                };

                graph.AddNode(dummy);

                LayoutEdge segment = new LayoutEdge
                {
                    Id = $"dummy_edge_{Guid.NewGuid()}",
                    Source = prev,
                    Target = dummy,
                    Type = edge.Type,
                    Weight = edge.Weight
                };

                graph.AddEdge(segment);
                prev = dummy;
            }

            // Последний сегмент — к целевому узлу
            LayoutEdge lastSegment = new LayoutEdge
            {
                Id = $"dummy_edge_{Guid.NewGuid()}",
                Source = prev,
                Target = edge.Target,
                Type = edge.Type,
                Label = edge.Label,
                Weight = edge.Weight
            };

            // Only this final segment carries the original edge's label. All segments copy its
            // type and weight.
            graph.AddEdge(lastSegment);

            // Удаляем исходное длинное ребро
            edge.Source.OutgoingEdges.Remove(edge);
            edge.Target.IncomingEdges.Remove(edge);
            // The original edge is removed from both endpoints and from the graph, so only the
            // segment chain remains.
            graph.Edges.Remove(edge);
        }
    }

    /// <summary>
    /// Создаёт списки узлов по слоям
    /// </summary>
    private void CreateLayers(
        LayoutGraph graph)
    {
        // On an empty graph, the existing Layers list is left untouched.
        if (graph.Nodes.Count == 0)
            return;

        int maxLayer = graph.Nodes.Max(
            n => n.Layer);

        graph.Layers.Clear();

        // Every index from 0 to the maximum gets a LayoutLayer, even when no node has that index.
        // Nodes are added in graph.Nodes order.
        for (int i = 0; i <= maxLayer; i++)
        {
            LayoutLayer layer = new LayoutLayer
            {
                Index = i
            };

            foreach (LayoutNode node in
                graph.Nodes.Where(
                    n => n.Layer == i).ToList())
            {
                layer.AddNode(node);
            }

            graph.Layers.Add(layer);
        }
    }
}

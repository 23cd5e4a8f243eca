using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

/// <summary>
/// Правило 6: Обеспечение начальных и конечных событий если их нет
/// Если из процесса нет событий, создаём соответственно синтетические
/// </summary>
public sealed class EnsureBoundaryEventsRule : IEpcNormalizationRule
{
    public string Name => "Обеспечение граничных начальных/конечных событий";

    public void Apply(
        EpcNormalizationContext context,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        LayoutGraph graph = context.Graph;

        // Ищем начальные события
        List<LayoutNode> startEvents = graph.Nodes.Where(n => EpcNodeClassifier.Classify(n) == EpcNodeKind.StartEvent && !n.IsDummy).ToList();

        // Если нет стартовых событий - ищем элементы без входящих рёбер и добавляем к ним
        if (startEvents.Count == 0)
        {
            // This includes attachments and isolated nodes, so isolated nodes get wired to the new
            // start event and survive the cleanup below.
            List<LayoutNode> boundaryNodes = graph.Nodes.Where(n => !n.IsDummy && n.IncomingEdges.Count == 0).ToList();

            // Если таких элементов нет, берём первый элемент
            if (boundaryNodes.Count == 0 && graph.Nodes.Count > 0)
            {
                // When every node has an incoming edge, as in a closed loop, the first real node
                // becomes the entry.
                boundaryNodes.Add(graph.Nodes.First(n => !n.IsDummy));
            }

            if (boundaryNodes.Count > 0)
            {
                // A single start event feeds every entry point.
                LayoutNode startEvent = context.CreateSyntheticNode(EpcNodeKind.StartEvent);

                // Соединяем с каждой входной точкой
                foreach (LayoutNode target in boundaryNodes)
                {
                    context.CreateEdge(
                        startEvent,
                        target,
                        EdgeType.SequenceFlow);
                }
            }
        }

        // Ищем конечные события
        List<LayoutNode> endEvents = graph.Nodes.Where(n => EpcNodeClassifier.Classify(n) == EpcNodeKind.EndEvent && !n.IsDummy).ToList();

        // Если нет конечных событий - ищем элементы без исходящих рёбер и добавляем их
        if (endEvents.Count == 0)
        {
            // This is checked separately, since a graph may have a start event and still lack an
            // end.
            List<LayoutNode> boundaryNodes = graph.Nodes.Where(n => !n.IsDummy && n.OutgoingEdges.Count == 0).ToList();

            // Если таких элементов нет, берём первый элемент
            if (boundaryNodes.Count == 0 && graph.Nodes.Count > 0)
            {
                boundaryNodes.Add(graph.Nodes.First(n => !n.IsDummy));
            }

            if (boundaryNodes.Count > 0)
            {
                LayoutNode endEvent = context.CreateSyntheticNode(EpcNodeKind.EndEvent);

                // Соединяем с каждой выходной точкой
                foreach (LayoutNode source in boundaryNodes)
                {
                    context.CreateEdge(
                        source,
                        endEvent,
                        EdgeType.SequenceFlow);
                }
            }
        }

        // Удаляем полностью изолированные элементы (без рёбер)
        RemoveIsolatedNodes(graph, context);
    }

    /// <summary>
    /// This runs last, so nodes just wired to synthetic events are kept. It removes only nodes with
    /// no edges, so no edge list needs updating.
    /// </summary>
    private static void RemoveIsolatedNodes(
        LayoutGraph graph,
        EpcNormalizationContext context)
    {
        List<LayoutNode> isolated = graph.Nodes
            .Where(n => !n.IsDummy
                && n.IncomingEdges.Count == 0
                && n.OutgoingEdges.Count == 0)
            .ToList();

        foreach (LayoutNode node in isolated)
        {
            graph.Nodes.Remove(node);
            node.ParentNode?.Children.Remove(node);
            context.Log($"Removed isolated node {node.Id}", node);
        }
    }
}

/*
 * Adds a start event before each entry node and an end event after each exit node of the process,
 * and takes each event's name from the injected naming service. An entry node has no incoming edge
 * from a non-dummy event, function or gateway. An exit node has no such outgoing edge, not
 * counting feedback edges. Only functions and gateways get a new event; events and any other kinds
 * are left as they are.
 */
using WelveLia.Infrastructure.Ai.Models.Layout;
using WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

/// <summary>
/// Граничные события с AI-генерацией названий
/// </summary>
public sealed class EnsureBoundaryEventsWithAiNamingRule : IEpcNormalizationRule
{
    private readonly IBoundaryEventNamingService _eventNamingService;
    
    public string Name => "Обеспечение граничных событий с AI-генерацией названий";

    public EnsureBoundaryEventsWithAiNamingRule(IBoundaryEventNamingService eventNamingService)
    {
        _eventNamingService = eventNamingService;
    }

    public void Apply(EpcNormalizationContext context, CancellationToken cancellationToken)
    {
        // Apply is synchronous, so it blocks the calling thread until both asynchronous passes
        // have finished, including every naming call.
        ApplyAsync(context, cancellationToken).GetAwaiter().GetResult();
    }

    private async Task ApplyAsync(EpcNormalizationContext context, CancellationToken cancellationToken)
    {
        // The start list is built before any node is added, so events created in this loop do not
        // change which nodes it visits.
        var startNodes = FindStartNodes(context.Graph);
        foreach (var node in startNodes)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var kind = EpcNodeClassifier.Classify(node);
            if (EpcNodeClassifier.IsEvent(kind))
                continue;

            if (!EpcNodeClassifier.IsFunction(kind) && !EpcNodeClassifier.IsGateway(kind))
                continue;

            // Example: a function with no incoming edges gets a new start event, named by the
            // service from that function, and an edge from the event to the function.
            var eventName = await _eventNamingService.GenerateStartEventNameAsync(node, cancellationToken).ConfigureAwait(false);
            var synthetic = context.CreateSyntheticNode(EpcNodeKind.StartEvent, eventName);
            context.CreateEdge(synthetic, node, EdgeType.SequenceFlow, label: null);
            context.Log($"Добавлено начальное событие '{eventName}' перед узлом '{node.Label}'");
        }

        var endNodes = FindEndNodes(context.Graph);
        foreach (var node in endNodes)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var kind = EpcNodeClassifier.Classify(node);
            if (EpcNodeClassifier.IsEvent(kind))
                continue;

            if (!EpcNodeClassifier.IsFunction(kind) && !EpcNodeClassifier.IsGateway(kind))
                continue;

            var eventName = await _eventNamingService.GenerateEndEventNameAsync(node, cancellationToken).ConfigureAwait(false);
            var synthetic = context.CreateSyntheticNode(EpcNodeKind.EndEvent, eventName);
            context.CreateEdge(node, synthetic, EdgeType.SequenceFlow, label: null);
            context.Log($"Добавлено конечное событие '{eventName}' после узла '{node.Label}'");
        }
    }

    private static List<LayoutNode> FindStartNodes(LayoutGraph graph)
    {
        return graph.Nodes
            .Where(n => !n.IsDummy)
            .Where(n => !n.IncomingEdges.Any(e =>
            {
                if (e.Source.IsDummy)
                    return false;

                var srcKind = EpcNodeClassifier.Classify(e.Source);
                return EpcNodeClassifier.IsEvent(srcKind)
                       || EpcNodeClassifier.IsFunction(srcKind)
                       || EpcNodeClassifier.IsGateway(srcKind);
            }))
            .ToList();
    }

    private static List<LayoutNode> FindEndNodes(LayoutGraph graph)
    {
        return graph.Nodes
            .Where(n => !n.IsDummy)
            .Where(n => !n.OutgoingEdges.Any(e =>
            {
                // Feedback edges are skipped, so a node whose only outgoing edge loops back still
                // gets an end event. Incoming feedback edges are not skipped in FindStartNodes.
                if (e.Target.IsDummy || e.IsFeedback)
                    return false;

                var tgtKind = EpcNodeClassifier.Classify(e.Target);
                return EpcNodeClassifier.IsEvent(tgtKind)
                       || EpcNodeClassifier.IsFunction(tgtKind)
                       || EpcNodeClassifier.IsGateway(tgtKind);
            }))
            .ToList();
    }
}

using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

/// <summary>
/// Ensures functions and events have one incoming and one outgoing flow:
/// - For events/functions with multiple outgoing edges → inserts a gateway after them (decides And/Or/Xor via AI per-branch)
/// - For events/functions with multiple incoming edges → inserts a gateway before them (decides And/Or/Xor via AI per-branch)
/// </summary>
public sealed class EnsureSingleFlowWithAiGatewaySelectionRule : IEpcNormalizationRule
{
    private readonly IGatewayTypeRecommendationService _gatewayTypeService;

    public string Name => "Обеспечение единственной связи для функций/событий с AI-выбором типа шлюза";

    public EnsureSingleFlowWithAiGatewaySelectionRule(IGatewayTypeRecommendationService gatewayTypeService)
    {
        _gatewayTypeService = gatewayTypeService;
    }

    public void Apply(EpcNormalizationContext context, CancellationToken cancellationToken)
    {
        // Note: This is an async method called synchronously, so we use .GetAwaiter().GetResult()
        ApplyAsync(context, cancellationToken).GetAwaiter().GetResult();
    }

    private async Task ApplyAsync(EpcNormalizationContext context, CancellationToken cancellationToken)
    {
        // The snapshot keeps the loop stable while gateways are added. Gateways created here are
        // not revisited.
        var nodes = context.Graph.Nodes.Where(n => !n.IsDummy).ToList();
        
        foreach (var node in nodes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var kind = EpcNodeClassifier.Classify(node);

            if (!EpcNodeClassifier.IsEvent(kind) && !EpcNodeClassifier.IsFunction(kind))
                continue;

            // Handle incoming edges (multiple inputs)
            await EnsureSingleIncomingAsync(context, node, kind, cancellationToken).ConfigureAwait(false);

            // Handle outgoing edges (multiple outputs)
            await EnsureSingleOutgoingAsync(context, node, kind, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Ensures single incoming: inserts gateway before node if it has multiple incoming edges.
    /// The gateway type is determined by AI per-branch analysis (which events/functions precede each incoming edge).
    /// </summary>
    private async Task EnsureSingleIncomingAsync(
        EpcNormalizationContext context,
        LayoutNode node,
        EpcNodeKind kind,
        CancellationToken cancellationToken)
    {
        if (node.IncomingEdges.Count <= 1)
            return;

        // If already connected to a gateway, no change is required.
        if (node.IncomingEdges.Count == 1 && EpcNodeClassifier.IsGateway(EpcNodeClassifier.Classify(node.IncomingEdges[0].Source)))
            return;

        // Only non-dummy event, function or gateway sources count as branches. Example: 3 incoming
        // edges from function, event and document give 2 predecessors. A gateway is inserted and
        // the document edge stays on the node.
        var predecessors = node.IncomingEdges
            .Select(e => e.Source)
            .Where(n => !n.IsDummy)
            .Where(n =>
            {
                var kind = EpcNodeClassifier.Classify(n);
                return EpcNodeClassifier.IsEvent(kind) ||
                       EpcNodeClassifier.IsFunction(kind) ||
                       EpcNodeClassifier.IsGateway(kind);
            })
            .ToArray();

        // With at most one qualifying branch nothing is inserted and no recommendation is
        // requested, even if the node keeps several incoming edges.
        if (predecessors.Length <= 1)
            return;

        // Use AI service to determine gateway type per incoming branch (event/function analysis).
        var gatewayKind = await _gatewayTypeService
            .DetermineGatewayTypeAsync(predecessors, node, isJoin: true, cancellationToken)
            .ConfigureAwait(false);

        // Only the three gateway kinds get a typed label. Any other returned kind keeps the plain
        // merge label.
        var gatewayLabel = gatewayKind switch
        {
            EpcNodeKind.AndGateway => "Слияние (И)",
            EpcNodeKind.OrGateway => "Слияние (ИЛИ)",
            EpcNodeKind.XorGateway => "Слияние (Выбор)",
            _ => "Слияние"
        };

        var mergeGateway = context.CreateSyntheticNode(gatewayKind, label: gatewayLabel);

        // The filter matches the predecessor filter on kind. Edges from other sources keep
        // targeting the node. The list is copied because RedirectEdgeTarget mutates IncomingEdges.
        foreach (var incoming in node.IncomingEdges
                     .Where(e =>
                     {
                         var kind = EpcNodeClassifier.Classify(e.Source);
                         return EpcNodeClassifier.IsEvent(kind) || EpcNodeClassifier.IsFunction(kind) || EpcNodeClassifier.IsGateway(kind);
                     })
                     .ToList())
        {
            context.RedirectEdgeTarget(incoming, mergeGateway);
        }

        // Added after the loop, and it does not match the filter, so it stays on the node.
        context.CreateEdge(mergeGateway, node);
    }

    /// <summary>
    /// Ensures single outgoing: inserts gateway after node if it has multiple outgoing edges.
    /// </summary>
    private async Task EnsureSingleOutgoingAsync(
        EpcNormalizationContext context,
        LayoutNode node,
        EpcNodeKind kind,
        CancellationToken cancellationToken)
    {
        if (node.OutgoingEdges.Count <= 1)
            return;

        // If already connected to a gateway, no change is required.
        if (node.OutgoingEdges.Count == 1 && EpcNodeClassifier.IsGateway(EpcNodeClassifier.Classify(node.OutgoingEdges[0].Target)))
            return;

        // Same filter as for incoming edges: non-dummy event, function or gateway targets only.
        var potentialSuccessors = node.OutgoingEdges
            .Select(e => e.Target)
            .Where(n => !n.IsDummy)
            .Where(n =>
            {
                var kind = EpcNodeClassifier.Classify(n);
                return EpcNodeClassifier.IsEvent(kind) ||
                       EpcNodeClassifier.IsFunction(kind) ||
                       EpcNodeClassifier.IsGateway(kind);
            })
            .ToArray();

        // With at most one qualifying successor nothing is inserted and no recommendation is
        // requested.
        if (potentialSuccessors.Length <= 1)
            return;

        // Length is at least 2 here, so this is the first qualifying successor in OutgoingEdges
        // order.
        var preferred = potentialSuccessors.FirstOrDefault() ?? node;

        // Use AI service to determine gateway type based on relationships.
        var gatewayKind = await _gatewayTypeService
            .DetermineGatewayTypeAsync(new[] { node }, preferred, isJoin: false, cancellationToken)
            .ConfigureAwait(false);

        var gatewayLabel = gatewayKind switch
        {
            EpcNodeKind.AndGateway => "Разветвление (И)",
            EpcNodeKind.OrGateway => "Разветвление (ИЛИ)",
            EpcNodeKind.XorGateway => "Разветвление (Выбор)",
            _ => "Разветвление"
        };

        var splitGateway = context.CreateSyntheticNode(gatewayKind, label: gatewayLabel);

        // Edges to other targets stay directly on the node. The list is copied because
        // RedirectEdgeSource mutates OutgoingEdges.
        foreach (var outgoing in node.OutgoingEdges
                     .Where(e =>
                     {
                         var kind = EpcNodeClassifier.Classify(e.Target);
                         return EpcNodeClassifier.IsEvent(kind) || EpcNodeClassifier.IsFunction(kind) || EpcNodeClassifier.IsGateway(kind);
                     })
                     .ToList())
        {
            context.RedirectEdgeSource(outgoing, splitGateway);
        }

        // Created after the loop so it is the node's link to the split and is not itself moved.
        context.CreateEdge(node, splitGateway);
    }
}

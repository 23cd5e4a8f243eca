/*
 * Rewrites the layout graph so each event or function node keeps at most one incoming and one
 * outgoing edge. Apply classifies every non-dummy node and, for events and functions, runs the
 * incoming pass and then the outgoing pass. A pass that finds several edges creates a synthetic
 * gateway through the context, moves those edges onto it and links it to the node with one new
 * edge. Joins get an AND gateway and splits get an XOR gateway.
 */
using System.Linq;
using System.Threading;
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

/// <summary>
/// Ensures that each event/function has a single logical incoming and outgoing flow.
/// When multiple connections are detected, engineering gateways are inserted automatically.
/// </summary>
public sealed class EnsureSingleFlowForEventsAndFunctionsRule : IEpcNormalizationRule
{
    public string Name => "Обеспечение единого входящего/исходящего потока для событий и функций";

    public void Apply(EpcNormalizationContext context, CancellationToken cancellationToken)
    {
        // The node list is copied first, so gateways created during the loop are never visited and
        // adding them does not disturb the enumeration.
        foreach (var node in context.Graph.Nodes.Where(n => !n.IsDummy).ToList())
        {
            cancellationToken.ThrowIfCancellationRequested();
            var kind = EpcNodeClassifier.Classify(node);

            if (!EpcNodeClassifier.IsEvent(kind) && !EpcNodeClassifier.IsFunction(kind))
                continue;

            EnsureSingleIncoming(context, node, kind);
            EnsureSingleOutgoing(context, node, kind);
        }
    }

    private static void EnsureSingleIncoming(
        EpcNormalizationContext context,
        LayoutNode node,
        EpcNodeKind kind)
    {
        // Zero or one incoming edge needs no merge; three edges from A, B and C become A, B, C →
        // gateway → node.
        if (node.IncomingEdges.Count <= 1)
            return;

        // If already connected to a gateway, no change is required.
        if (node.IncomingEdges.Count == 1 && EpcNodeClassifier.IsGateway(EpcNodeClassifier.Classify(node.IncomingEdges[0].Source)))
            return;

        var mergeGateway = context.CreateSyntheticNode(EpcNodeKind.AndGateway, label: "Слияние");

        foreach (var incoming in node.IncomingEdges.ToList())
        {
            context.RedirectEdgeTarget(incoming, mergeGateway);
        }

        context.CreateEdge(mergeGateway, node);
    }

    private static void EnsureSingleOutgoing(
        EpcNormalizationContext context,
        LayoutNode node,
        EpcNodeKind kind)
    {
        // A split mirrors a join: each original edge keeps its target but now starts at the
        // gateway, and the node gains one edge to it.
        if (node.OutgoingEdges.Count <= 1)
            return;

        // If already connected to a gateway, no change is required.
        if (node.OutgoingEdges.Count == 1 && EpcNodeClassifier.IsGateway(EpcNodeClassifier.Classify(node.OutgoingEdges[0].Target)))
            return;

        var splitGateway = context.CreateSyntheticNode(EpcNodeKind.XorGateway, label: "Разветвление");

        foreach (var outgoing in node.OutgoingEdges.ToList())
        {
            context.RedirectEdgeSource(outgoing, splitGateway);
        }

        context.CreateEdge(node, splitGateway);
    }
}

/*
 * Makes the nodes next to each gateway match the gateway's role. A gateway with more than one
 * outgoing edge, or with at most one incoming and at least one outgoing edge, counts as a split:
 * it must be preceded by functions and followed by events. Any other gateway, a join or one with
 * no outgoing edges, must be preceded by events and followed by functions. Each neighbour of the
 * wrong kind gets a synthetic node inserted on its edge.
 */
using WelveLia.Infrastructure.Ai.Models.Layout;
using WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;
/// <summary>
/// Согласованность элементов шлюзов
/// </summary>
public sealed class EnsureGatewayElementConsistencyRule : IEpcNormalizationRule
{
    public string Name => "Обеспечение согласованности элементов шлюзов";

    public void Apply(EpcNormalizationContext context, CancellationToken cancellationToken)
    {
        var gateways = context.Graph.Nodes
            .Where(n => !n.IsDummy && EpcNodeClassifier.IsGateway(EpcNodeClassifier.Classify(n)))
            .ToList();

        foreach (var gateway in gateways)
        {
            cancellationToken.ThrowIfCancellationRequested();

            NormalizeGatewayElements(context, gateway);
        }
    }

    private static void NormalizeGatewayElements(EpcNormalizationContext context, LayoutNode gateway)
    {
        // Neighbour kinds are captured before any insertion, so each decision uses the node the
        // gateway was first linked to.
        var incomingPred = gateway.IncomingEdges
            .Select(e => (Edge: e, Kind: EpcNodeClassifier.Classify(e.Source)))
            .ToList();

        var outgoingSucc = gateway.OutgoingEdges
            .Select(e => (Edge: e, Kind: EpcNodeClassifier.Classify(e.Target)))
            .ToList();

        var isSplit = gateway.OutgoingEdges.Count > 1;
        var isJoin = gateway.IncomingEdges.Count > 1;

        // A gateway with several incoming and several outgoing edges takes the split branch.
        // Example: 2 incoming edges from events and 1 outgoing edge to a function make a join that
        // needs no change.
        if (isSplit || (!isJoin && gateway.OutgoingEdges.Count > 0))
        {
            foreach (var (edge, kind) in incomingPred)
            {
                if (!EpcNodeClassifier.IsFunction(kind))
                {
                    context.InsertNodeBetween(edge, EpcNodeKind.Function, "Авто функция");
                }
            }

            foreach (var (edge, kind) in outgoingSucc)
            {
                if (!EpcNodeClassifier.IsEvent(kind))
                {
                    context.InsertNodeBetween(edge, EpcNodeKind.IntermediateEvent, "Авто событие");
                }
            }
        }
        else
        {
            foreach (var (edge, kind) in incomingPred)
            {
                if (!EpcNodeClassifier.IsEvent(kind))
                {
                    context.InsertNodeBetween(edge, EpcNodeKind.IntermediateEvent, "Авто событие");
                }
            }

            foreach (var (edge, kind) in outgoingSucc)
            {
                if (!EpcNodeClassifier.IsFunction(kind))
                {
                    context.InsertNodeBetween(edge, EpcNodeKind.Function, "Авто функция");
                }
            }
        }
    }
}

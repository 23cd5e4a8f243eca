/*
 * Reshapes each gateway so that it either joins or splits. A gateway with no edges on one side
 * first gets a synthetic predecessor or successor. A gateway that both joins and splits becomes a
 * join followed by a new split gateway of the same kind. A gateway left with one incoming and one
 * outgoing edge is removed and its neighbours are linked directly. The gateway list is taken once,
 * so split gateways created here are not normalized in the same pass.
 */
using WelveLia.Infrastructure.Ai.Models.Layout;
using WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;
/// <summary>
/// Мощность шлюзов
/// </summary>
public sealed class EnsureGatewayCardinalityRule : IEpcNormalizationRule
{
    public string Name => "Обеспечение мощности шлюзов";

    public void Apply(EpcNormalizationContext context, CancellationToken cancellationToken)
    {
        var gateways = context.Graph.Nodes
            .Where(n => !n.IsDummy && EpcNodeClassifier.IsGateway(EpcNodeClassifier.Classify(n)))
            .ToList();

        foreach (var gateway in gateways)
        {
            cancellationToken.ThrowIfCancellationRequested();

            NormalizeGateway(context, gateway);
        }
    }

    private static void NormalizeGateway(EpcNormalizationContext context, LayoutNode gateway)
    {
        // This runs first, so a gateway with an empty side has an edge on it before the counts
        // below are read.
        EnsureMinimumConnections(context, gateway);

        var incomingCount = gateway.IncomingEdges.Count;
        var outgoingCount = gateway.OutgoingEdges.Count;

        if (incomingCount > 1 && outgoingCount > 1)
        {
            var gatewayKind = EpcNodeClassifier.Classify(gateway);
            // Example: a gateway with 2 incoming and 3 outgoing edges ends with 2 incoming and 1
            // outgoing. The new split gateway, labelled with the original label plus " split",
            // gets 1 incoming and the 3 moved outgoing edges.
            var splitGateway = context.CreateSyntheticNode(gatewayKind, gateway.Label + " split");

            var outgoing = gateway.OutgoingEdges.ToList();
            foreach (var edge in outgoing)
            {
                context.RedirectEdgeSource(edge, splitGateway);
            }

            context.CreateEdge(gateway, splitGateway, EdgeType.SequenceFlow, label: null);

            incomingCount = gateway.IncomingEdges.Count;
            outgoingCount = gateway.OutgoingEdges.Count;
        }

        incomingCount = gateway.IncomingEdges.Count;
        outgoingCount = gateway.OutgoingEdges.Count;

        if (incomingCount == 1 && outgoingCount == 1)
        {
            // A pass-through gateway is dropped. Its incoming edge is pointed at the outgoing
            // edge's target, and then the outgoing edge and the gateway are removed. The return
            // skips the later checks for the removed node.
            var incoming = gateway.IncomingEdges.Single();
            var outgoing = gateway.OutgoingEdges.Single();

            context.RedirectEdgeTarget(incoming, outgoing.Target);
            context.RemoveEdge(outgoing);
            context.RemoveNode(gateway);
            return;
        }

        if (incomingCount > 1 && outgoingCount != 1)
        {
            var firstTarget = gateway.OutgoingEdges.First().Target;
            foreach (var edge in gateway.OutgoingEdges.Skip(1).ToList())
            {
                context.RemoveEdge(edge);
                context.CreateEdge(gateway, firstTarget, EdgeType.SequenceFlow, label: null);
            }
        }

        if (outgoingCount > 1 && incomingCount != 1)
        {
            var firstSource = gateway.IncomingEdges.First().Source;
            foreach (var edge in gateway.IncomingEdges.Skip(1).ToList())
            {
                context.RemoveEdge(edge);
            }

            if (gateway.IncomingEdges.Count == 0)
            {
                context.CreateEdge(firstSource, gateway, EdgeType.SequenceFlow, label: null);
            }
        }
    }

    private static void EnsureMinimumConnections(EpcNormalizationContext context, LayoutNode gateway)
    {
        var incomingCount = gateway.IncomingEdges.Count;
        // Both counts are read once, before either branch adds an edge, so the outgoing branch
        // depends on the original outgoing count.
        var outgoingCount = gateway.OutgoingEdges.Count;

        if (incomingCount == 0)
        {
            var guessedKind = GuessPredecessorKind(gateway);
            var synthetic = context.CreateSyntheticNode(guessedKind, guessedKind == EpcNodeKind.Function ? "Авто функция" : "Авто событие");
            context.CreateEdge(synthetic, gateway, EdgeType.SequenceFlow);
        }

        if (outgoingCount == 0)
        {
            var guessedKind = GuessSuccessorKind(gateway);
            var synthetic = context.CreateSyntheticNode(guessedKind, guessedKind == EpcNodeKind.Function ? "Авто функция" : "Авто событие");
            context.CreateEdge(gateway, synthetic, EdgeType.SequenceFlow);
        }
    }

    private static EpcNodeKind GuessPredecessorKind(LayoutNode gateway)
    {
        // The new predecessor is chosen to alternate with what follows. If any successor is a
        // function it becomes an intermediate event, otherwise a function. With no outgoing edges
        // it is a function.
        return gateway.OutgoingEdges
                   .Select(e => EpcNodeClassifier.Classify(e.Target))
                   .ToList()
                   .Any(EpcNodeClassifier.IsFunction)
            ? EpcNodeKind.IntermediateEvent
            : EpcNodeKind.Function;
    }

    private static EpcNodeKind GuessSuccessorKind(LayoutNode gateway)
    {
        // This mirrors GuessPredecessorKind over the incoming sources: any function source gives
        // an intermediate event, otherwise a function.
        return gateway.IncomingEdges
                   .Select(e => EpcNodeClassifier.Classify(e.Source))
                   .ToList()
                   .Any(EpcNodeClassifier.IsFunction)
            ? EpcNodeKind.IntermediateEvent
            : EpcNodeKind.Function;
    }
}

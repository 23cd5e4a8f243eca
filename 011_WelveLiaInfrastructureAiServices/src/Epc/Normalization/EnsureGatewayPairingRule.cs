/*
 * Gives each join gateway the same kind as the split gateway that feeds it. For each gateway with
 * more than one outgoing edge, every direct successor that is a gateway with more than one
 * incoming edge and a different kind is changed to the split's kind. The join keeps its label.
 */
using WelveLia.Infrastructure.Ai.Models.Layout;
using WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

/// <summary>
///  Парность шлюзов
/// </summary>
public sealed class EnsureGatewayPairingRule : IEpcNormalizationRule
{
    public string Name => "Обеспечение парности шлюзов";

    public void Apply(EpcNormalizationContext context, CancellationToken cancellationToken)
    {
        var gateways = context.Graph.Nodes
            .Where(n => !n.IsDummy && EpcNodeClassifier.IsGateway(EpcNodeClassifier.Classify(n)))
            .ToList();

        foreach (var gateway in gateways)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (gateway.OutgoingEdges.Count <= 1)
                continue;

            var splitKind = EpcNodeClassifier.Classify(gateway);

            var joinTargets = gateway.OutgoingEdges
                .Select(e => e.Target)
                .Where(n => EpcNodeClassifier.IsGateway(EpcNodeClassifier.Classify(n)));

            // Only direct successors are checked. If two splits of different kinds feed the same
            // join, the one processed last sets its kind.
            foreach (var join in joinTargets)
            {
                var joinKind = EpcNodeClassifier.Classify(join);
                var hasMultipleIncoming = join.IncomingEdges.Count > 1;

                if (!hasMultipleIncoming || joinKind == splitKind)
                    continue;

                context.UpdateNodeKind(join, splitKind, join.Label);
            }
        }
    }
}

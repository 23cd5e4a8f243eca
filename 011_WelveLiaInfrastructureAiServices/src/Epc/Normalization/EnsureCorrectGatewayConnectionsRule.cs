/*
 * Walks a snapshot of all edges and inserts a synthetic node wherever an edge breaks the EPC
 * gateway syntax. A function goes between an event and an OR gateway that leads on to a function,
 * and an intermediate event goes between two gateways linked directly.
 */
using WelveLia.Infrastructure.Ai.Models.Layout;
using WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;
/// <summary>
///  Корректные соединения шлюзов (синтаксис EPC)
/// </summary>
public sealed class EnsureCorrectGatewayConnectionsRule : IEpcNormalizationRule
{
    public string Name => "Обеспечение корректных соединений шлюзов (синтаксис EPC)";

    public void Apply(EpcNormalizationContext context, CancellationToken cancellationToken)
    {
        // The snapshot keeps edges added during this pass out of the loop, so each original edge
        // is checked once.
        var edges = context.Graph.Edges.ToList();
        foreach (var edge in edges)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var srcKind = EpcNodeClassifier.Classify(edge.Source);
            var tgtKind = EpcNodeClassifier.Classify(edge.Target);

            if (EpcNodeClassifier.IsEvent(srcKind) && tgtKind == EpcNodeKind.OrGateway)
            {
                // Only OR gateways with at least one function among their direct successors are
                // affected.
                if (edge.Target.OutgoingEdges.Any(e => EpcNodeClassifier.IsFunction(EpcNodeClassifier.Classify(e.Target))))
                {
                    context.InsertNodeBetween(edge, EpcNodeKind.Function, "Авто функция");
                }
            }

            if (EpcNodeClassifier.IsGateway(srcKind) && EpcNodeClassifier.IsGateway(tgtKind))
            {
                context.InsertNodeBetween(edge, EpcNodeKind.IntermediateEvent, "Авто событие");
            }
        }
    }
}

/*
 * Removes each edge that joins a real, non-dummy AND, OR or XOR gateway to a neighbour that is not
 * an event, function or gateway, so a gateway connects only to process-flow elements. Each gateway
 * is checked in turn, incoming edges before outgoing ones. Every removal is preceded by a log
 * entry in the shared context that names the neighbour's kind and both labels. The check uses the
 * same predicate as the event rule, and edges between two gateways are kept.
 */
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

/// <summary>
/// Правило 10: Удаление некорректных соединений со шлюзами
/// </summary>
/// <remarks>
/// Шлюз (AND, OR, XOR) может соединяться только с:
/// - Событием
/// - Функцией
/// - Другим шлюзом
///
/// Все остальные соединения (например, Location, Risk, Application, Role)
/// должны быть удалены.
/// </remarks>
public sealed class RemoveInvalidGatewayConnectionsRule : IEpcNormalizationRule
{
    public string Name => "Удаление некорректных соединений со шлюзами";

    public void Apply(EpcNormalizationContext context, CancellationToken cancellationToken)
    {
        // Обрабатываем только реальные шлюзы
        var gateways = context.Graph.Nodes
            .Where(n => !n.IsDummy && EpcNodeClassifier.IsGateway(EpcNodeClassifier.Classify(n)))
            .ToList();

        foreach (var gateway in gateways)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Проверяем входящие ребра
            var invalidIncoming = gateway.IncomingEdges
                .Where(edge =>
                {
                    // Only when the source kind fails all three checks does the edge count as
                    // invalid; a source that passes any one of them keeps it.
                    var sourceKind = EpcNodeClassifier.Classify(edge.Source);
                    return !EpcNodeClassifier.IsEvent(sourceKind) &&
                           !EpcNodeClassifier.IsFunction(sourceKind) &&
                           !EpcNodeClassifier.IsGateway(sourceKind);
                })
                .ToList();

            // The candidates are a copied list, so removing edges does not enumerate the
            // collection RemoveEdge may change.
            foreach (var edge in invalidIncoming)
            {
                var sourceKind = EpcNodeClassifier.Classify(edge.Source);
                context.Log($"Удалено невалидное соединение от {sourceKind} ({edge.Source.Label}) к шлюзу ({gateway.Label})");
                context.RemoveEdge(edge);
            }

            // Проверяем исходящие ребра
            var invalidOutgoing = gateway.OutgoingEdges
                .Where(edge =>
                {
                    // Outgoing edges are read only after the incoming removals are done, so they
                    // reflect the gateway's current edges.
                    var targetKind = EpcNodeClassifier.Classify(edge.Target);
                    return !EpcNodeClassifier.IsEvent(targetKind) &&
                           !EpcNodeClassifier.IsFunction(targetKind) &&
                           !EpcNodeClassifier.IsGateway(targetKind);
                })
                .ToList();

            foreach (var edge in invalidOutgoing)
            {
                // The kind is classified again for the log message, which is written before the
                // edge is removed.
                var targetKind = EpcNodeClassifier.Classify(edge.Target);
                context.Log($"Удалено невалидное соединение от шлюза ({gateway.Label}) к {targetKind} ({edge.Target.Label})");
                context.RemoveEdge(edge);
            }
        }
    }
}

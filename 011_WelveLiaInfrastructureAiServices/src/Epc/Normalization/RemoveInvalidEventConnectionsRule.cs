/*
 * Removes each edge that joins a real, non-dummy event to a neighbour whose classified kind is not
 * an event, function or gateway, in either direction. Events are handled one at a time: first
 * their bad incoming edges, then their bad outgoing edges, with a log entry added to the shared
 * context for each edge just before it is removed. Only edges are removed here; an event left with
 * no edges stays in the graph.
 */
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

/// <summary>
/// Правило 12: Удаление некорректных соединений к событиям
/// </summary>
/// <remarks>
/// Событие может соединяться только с Событием, Функцией или Шлюзом.
/// Удаляет все остальные соединения.
/// </remarks>
public sealed class RemoveInvalidEventConnectionsRule : IEpcNormalizationRule
{
    public string Name => "Удаление некорректных соединений к событиям";

    public void Apply(EpcNormalizationContext context, CancellationToken cancellationToken)
    {
        // Обрабатываем только реальные события
        var events = context.Graph.Nodes
            .Where(n => !n.IsDummy && EpcNodeClassifier.IsEvent(EpcNodeClassifier.Classify(n)))
            .ToList();

        foreach (var evNode in events)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Проверяем входящие ребра от некорректных типов
            var invalidIncoming = evNode.IncomingEdges
                .Where(edge =>
                {
                    // An edge is kept if the source passes any one of the three checks, and is
                    // selected for removal only when it fails all three.
                    var sourceKind = EpcNodeClassifier.Classify(edge.Source);
                    return !EpcNodeClassifier.IsEvent(sourceKind) &&
                           !EpcNodeClassifier.IsFunction(sourceKind) &&
                           !EpcNodeClassifier.IsGateway(sourceKind);
                })
                .ToList();

            // The filtered edges were copied into a list first, so this loop does not enumerate
            // the edge collection that RemoveEdge may change.
            foreach (var edge in invalidIncoming)
            {
                // The kind is classified again because the filter does not keep it, and the log
                // entry is written before the edge is removed.
                var sourceKind = EpcNodeClassifier.Classify(edge.Source);
                context.Log($"Удалено невалидное соединение от {sourceKind} ({edge.Source.Label}) к событию ({evNode.Label})");
                context.RemoveEdge(edge);
            }

            // Проверяем исходящие ребра к некорректным типам
            var invalidOutgoing = evNode.OutgoingEdges
                .Where(edge =>
                {
                    var targetKind = EpcNodeClassifier.Classify(edge.Target);
                    return !EpcNodeClassifier.IsEvent(targetKind) &&
                           !EpcNodeClassifier.IsFunction(targetKind) &&
                           !EpcNodeClassifier.IsGateway(targetKind);
                })
                .ToList();

            // Outgoing edges are read after the incoming removals, so this pass sees the event's
            // edges as they are at that point.
            foreach (var edge in invalidOutgoing)
            {
                var targetKind = EpcNodeClassifier.Classify(edge.Target);
                context.Log($"Удалено невалидное соединение от события ({evNode.Label}) к {targetKind} ({edge.Target.Label})");
                context.RemoveEdge(edge);
            }
        }
    }
}

using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

/// <summary>
/// Правило 3: Предотвращение одиночного события к OR/XOR
/// </summary>
/// <remarks>
/// Если событие соединяется с XOR/OR и никаких других исходящих соединений нет,
/// то добавляется новая функция между ними с названием "Авто функция".
///
/// Реализация:
/// - Обнаруживает одиночные события, которые ведут к OR/XOR
/// - Вставляет автоматическую функцию между ними
/// </remarks>
public sealed class PreventEventToOrXorRule : IEpcNormalizationRule
{
    public string Name => "Предотвращение одиночного события к OR/XOR";

    /// <summary>
    /// Dummy events are included here, unlike the removal rules, which skip them.
    /// </summary>
    public void Apply(EpcNormalizationContext context, CancellationToken cancellationToken)
    {
        // Находим события
        var singleEvents = context.Graph.Nodes
            .Where(n => EpcNodeClassifier.IsEvent(EpcNodeClassifier.Classify(n)))
            .ToList();

        // The event list is taken before any insertion, so the loop never walks the node
        // collection while it is being changed. New function nodes are not revisited.
        foreach (var evNode in singleEvents)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Проверяем, что это одиночное событие (только один исходящий)
            if (evNode.OutgoingEdges.Count != 1)
                continue;

            // Events with zero or with two or more outgoing edges are left as they are.
            var outEdge = evNode.OutgoingEdges[0];
            var targetKind = EpcNodeClassifier.Classify(outEdge.Target);

            // Если событие ведет к OR/XOR - вставляем автоматическую функцию
            if (targetKind == EpcNodeKind.OrGateway ||
                targetKind == EpcNodeKind.XorGateway)
            {
                // The event's only edge is passed, so the new function goes between this event and
                // the OR/XOR gateway.
                context.InsertNodeBetween(outEdge, EpcNodeKind.Function, "Авто функция");
            }
        }
    }
}

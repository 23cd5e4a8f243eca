/*
 * Restores the alternation of events and functions on each edge in a snapshot. An edge between two
 * events is split by a synthetic function, and an edge between two functions by a synthetic
 * intermediate event.
 */
using WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

/// <summary>
/// Чередование событий и функций - функции должны быть между событиями/шлюзами
/// </summary>
public sealed class EnsureEventFunctionAlternationRule : IEpcNormalizationRule
{
    public string Name => "Обеспечение чередования событий и функций";

    public void Apply(EpcNormalizationContext context, CancellationToken cancellationToken)
    {
        // Edges created in the loop are not in the snapshot, so each offending edge is split only
        // once per run.
        var edges = context.Graph.Edges.ToList();

        foreach (var edge in edges)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var srcKind = EpcNodeClassifier.Classify(edge.Source);
            var tgtKind = EpcNodeClassifier.Classify(edge.Target);

            if (EpcNodeClassifier.IsEvent(srcKind) && EpcNodeClassifier.IsEvent(tgtKind))
            {
                // Ev -> Ev : вставка функции
                context.RemoveEdge(edge);
                // The original edge is replaced by two edges that both keep its type. Its label
                // stays on the first one and the second has none. Example: event A -[yes]-> event
                // B becomes A -[yes]-> Авто функция -> B.
                var func = context.CreateSyntheticNode(EpcNodeKind.Function, "Авто функция");
                context.CreateEdge(edge.Source, func, edge.Type, edge.Label);
                context.CreateEdge(func, edge.Target, edge.Type, label: null);
            }
            else if (EpcNodeClassifier.IsFunction(srcKind) && EpcNodeClassifier.IsFunction(tgtKind))
            {
                // Func -> Func : вставка промежуточного события
                context.RemoveEdge(edge);
                var ev = context.CreateSyntheticNode(EpcNodeKind.IntermediateEvent, "Авто событие");
                context.CreateEdge(edge.Source, ev, edge.Type, edge.Label);
                context.CreateEdge(ev, edge.Target, edge.Type, label: null);
            }
        }
    }
}

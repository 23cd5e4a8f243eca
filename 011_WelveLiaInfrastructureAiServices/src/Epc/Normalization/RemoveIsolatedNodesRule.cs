using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

/// <summary>
/// Правило 5: Удаление изолированных узлов
/// </summary>
/// <remarks>
/// Удаляет узлы, которые не имеют никаких соединений (ни входящих, ни исходящих).
/// Такие узлы не несут информации о процессе и засоряют диаграмму.
/// </remarks>
public sealed class RemoveIsolatedNodesRule : IEpcNormalizationRule
{
    public string Name => "Удаление изолированных узлов";

    /// <summary>
    /// A dummy node is never removed here, even if it has no edges.
    /// </summary>
    public void Apply(EpcNormalizationContext context, CancellationToken cancellationToken)
    {
        // Находим узлы без соединений (только реальные узлы, не фиктивные)
        var isolatedNodes = context.Graph.Nodes
            .Where(n => !n.IsDummy && n.IncomingEdges.Count == 0 && n.OutgoingEdges.Count == 0)
            .ToList();

        // A node with no edges cannot be holding another node in place, so removing these in one
        // pass cannot isolate anything further.
        foreach (var node in isolatedNodes)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var kind = EpcNodeClassifier.Classify(node);
            context.Log($"Удален изолированный узел {kind} ({node.Label})");
            context.RemoveNode(node);
        }
    }
}

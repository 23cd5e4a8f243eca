using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

/// <summary>
/// Правило 4: Удаление мелких несвязных компонент графа
/// </summary>
/// <remarks>
/// Удаляет все подграфы, не связанные с главной (самой большой) компонентой.
/// Это позволяет очистить диаграмму от фрагментов, которые
/// не относятся к основному процессу.
/// </remarks>
public sealed class RemoveSmallDisconnectedComponentsRule : IEpcNormalizationRule
{
    public string Name => "Удаление мелких несвязных компонент графа";

    /// <summary>
    /// Only the largest component is kept. Components of equal size keep the order in which they
    /// were found, so on a tie the one whose first node comes earliest in Graph.Nodes is kept.
    /// </summary>
    public void Apply(EpcNormalizationContext context, CancellationToken cancellationToken)
    {
        // Находим все связные компоненты
        var components = FindConnectedComponents(context.Graph);

        // Zero components (an empty graph or only dummies) or a single component means no change
        // and no log entry.
        if (components.Count <= 1)
            return; // Только одна компонента - нечего удалять

        // Принимаем компоненту с наибольшим количеством узлов как "главную"
        var mainComponent = components[0];

        // Удаляем все остальные компоненты (мелкие фрагменты)
        var removedCount = 0;
        for (int i = 1; i < components.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Dummy nodes never belong to a component, so they are not removed here, even when
            // attached to a discarded fragment.
            foreach (var node in components[i])
            {
                context.RemoveNode(node);
                removedCount++;
            }
        }

        // Example: component sizes 10, 3 and 1 are logged as 2 components removed (4 nodes) and a
        // main component of 10.
        context.Log($"Удалено {components.Count - 1} мелких несвязных компонент ({removedCount} узлов). " +
                   $"Оставлена главная компонента с {mainComponent.Count} узлами.");
    }

    /// <summary>
    /// Поиск связных компонент в графе используя BFS
    /// </summary>
    private static List<List<LayoutNode>> FindConnectedComponents(LayoutGraph graph)
    {
        // Visits are tracked by Id, so nodes that share an Id count as one node.
        var visited = new HashSet<string>();
        var components = new List<List<LayoutNode>>();

        // Начинаем поиск со всех реальных узлов (не фиктивных)
        foreach (var startNode in graph.Nodes.Where(n => !n.IsDummy))
        {
            if (visited.Contains(startNode.Id))
                continue;

            // BFS для поиска компоненты
            var component = new List<LayoutNode>();
            var queue = new Queue<LayoutNode>();
            queue.Enqueue(startNode);
            visited.Add(startNode.Id);

            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                component.Add(node);

                // Посещаем соседей через исходящие рёбра
                foreach (var edge in node.OutgoingEdges)
                {
                    // Edges are followed in both directions, so direction does not split a
                    // component. The search never passes through a dummy, so parts joined only
                    // through a dummy count as separate components.
                    if (!visited.Contains(edge.Target.Id) && !edge.Target.IsDummy)
                    {
                        visited.Add(edge.Target.Id);
                        queue.Enqueue(edge.Target);
                    }
                }

                // Посещаем соседей через входящие рёбра
                foreach (var edge in node.IncomingEdges)
                {
                    if (!visited.Contains(edge.Source.Id) && !edge.Source.IsDummy)
                    {
                        visited.Add(edge.Source.Id);
                        queue.Enqueue(edge.Source);
                    }
                }
            }

            components.Add(component);
        }

        // Сортируем компоненты по размеру (убывание) - главная компонента будет первой
        return components.OrderByDescending(c => c.Count).ToList();
    }
}

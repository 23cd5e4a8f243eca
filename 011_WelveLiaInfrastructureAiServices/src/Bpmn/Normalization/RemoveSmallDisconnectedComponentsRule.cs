using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Bpmn.Normalization;

/// <summary>
/// Удаляет мелкие несвязные компоненты графа, оставляя только главную (самую большую).
/// Например, если есть компонент из одного узла, не связанного с остальными - удаляет его.
/// </summary>
public sealed class RemoveSmallDisconnectedComponentsRule : IBpmnNormalizationRule
{
    public string Name => "Удаление мелких несвязных компонент (BPMN)";

    public void Apply(BpmnNormalizationContext context, CancellationToken cancellationToken)
    {
        var components = FindConnectedComponents(context.Graph);

        // With zero or one component there is nothing smaller to remove.
        if (components.Count <= 1)
        {
            return;
        }

        // Оставляем компонент с наибольшим количеством узлов (первый в отсортированном списке)
        // Удаляем остальные
        var totalRemoved = 0;

        // The loop starts at 1 because index 0 holds the largest component. For sizes 7, 2 and 1,
        // two components and 3 nodes are removed and 7 nodes are kept.
        for (var i = 1; i < components.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var component = components[i];

            foreach (var node in component)
            {
                context.RemoveNode(node);
                totalRemoved++;
            }
        }

        context.Log($"Удалено {components.Count - 1} мелких компонент ({totalRemoved} узлов). Оставлена главная с {components[0].Count} узлами.");
    }

    /// <summary>
    /// Находит компоненты связности графа (BFS).
    /// </summary>
    private static List<List<LayoutNode>> FindConnectedComponents(LayoutGraph graph)
    {
        // Visited is keyed by Id, so nodes sharing an Id are treated as one.
        var visited = new HashSet<string>();
        var components = new List<List<LayoutNode>>();

        // Обрабатываем только реальные узлы (не служебные, не рамки, не пулы/дорожки, вне групп)
        var realNodes = graph.Nodes
            .Where(n => !n.IsDummy &&
                        !n.IsContainer &&
                        n.Type != NodeType.Pool &&
                        n.Type != NodeType.Lane &&
                        string.IsNullOrEmpty(n.GroupId))
            .ToList();
        var realNodeSet = new HashSet<LayoutNode>(realNodes);

        foreach (var node in realNodes)
        {
            if (visited.Contains(node.Id)) continue;

            // BFS для поиска компоненты
            var component = new List<LayoutNode>();
            var queue = new Queue<LayoutNode>();
            queue.Enqueue(node);
            visited.Add(node.Id);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                component.Add(current);

                // Исходящие рёбра
                foreach (var edge in current.OutgoingEdges)
                {
                    // Dummy nodes are never entered, so a path that runs only through a dummy
                    // doesn't join its two ends into one component.
                    if (!visited.Contains(edge.Target.Id) && !edge.Target.IsDummy)
                    {
                        visited.Add(edge.Target.Id);
                        queue.Enqueue(edge.Target);
                    }
                }

                // Входящие рёбра
                foreach (var edge in current.IncomingEdges)
                {
                    if (!visited.Contains(edge.Source.Id) && !edge.Source.IsDummy)
                    {
                        visited.Add(edge.Source.Id);
                        queue.Enqueue(edge.Source);
                    }
                }

                // Если узел - borderAttached, добавляем родителя
                if (current.IsBorderAttached && current.ParentNode != null)
                {
                    if (!visited.Contains(current.ParentNode.Id))
                    {
                        visited.Add(current.ParentNode.Id);
                        queue.Enqueue(current.ParentNode);
                    }
                }

                // Если родитель, добавляем прикреплённые события
                if (!current.IsBorderAttached)
                {
                    foreach (var child in current.Children.Where(c => c.IsBorderAttached && !visited.Contains(c.Id)))
                    {
                        visited.Add(child.Id);
                        queue.Enqueue(child);
                    }
                }
            }

            components.Add(component);
        }

        // Сортируем по размеру (большая первой)
        // A component's size counts every node reached, but only real nodes, and the border events
        // on them, are returned for removal; nodes in pools, lanes, containers and groups stay.
        return components.OrderByDescending(c => c.Count)
            .Select(c => c.Where(n => realNodeSet.Contains(n) || n.IsBorderAttached && realNodeSet.Contains(n.ParentNode!)).ToList())
            .ToList();
    }
}

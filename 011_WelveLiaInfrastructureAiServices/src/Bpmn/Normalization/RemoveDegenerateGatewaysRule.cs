using System;
using System.Linq;
using System.Threading;
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Bpmn.Normalization;

/// <summary>
/// Удаляет "вырожденные" шлюзы (gateway с ровно одной входящей и одной исходящей связью),
/// перенаправляя связи напрямую. Это исправляет "leaky" шлюзы, которые GigaChat
/// случайно создаёт в линейных последовательностях (например, START → gw → @Уведомить).
/// </summary>
public sealed class RemoveDegenerateGatewaysRule : IBpmnNormalizationRule
{
    public string Name => "Удаление вырожденных шлюзов (BPMN)";

    public void Apply(BpmnNormalizationContext context, CancellationToken cancellationToken)
    {
        var removedCount = 0;

        // Повторяем, пока есть вырожденные шлюзы (их удаление может создать новые)
        bool hasChanges;
        // The loop repeats until a pass removes nothing. Removing one gateway can leave a
        // neighbouring gateway with one incoming and one outgoing edge. Each removal drops a node,
        // so the loop ends.
        do
        {
            hasChanges = false;

            var degenerateGateways = context.Graph.Nodes
                .Where(n => n.Type == NodeType.Gateway &&
                            n.IncomingEdges.Count == 1 &&
                            n.OutgoingEdges.Count == 1)
                .ToList();

            foreach (var gateway in degenerateGateways)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Edges are read when the gateway is processed, not when the list was built.
                var incoming = gateway.IncomingEdges[0];
                var outgoing = gateway.OutgoingEdges[0];
                var source = incoming.Source;
                var target = outgoing.Target;

                // Удаляем обе связи и сам шлюз
                context.RemoveEdge(incoming);
                context.RemoveEdge(outgoing);
                context.Graph.Nodes.Remove(gateway);
                gateway.ParentNode?.Children.Remove(gateway);

                // Создаём прямую связь source → target
                var newEdge = new LayoutEdge
                {
                    Id = $"rewired_{Guid.NewGuid():N}",
                    Source = source,
                    Target = target,
                    Type = incoming.Type == EdgeType.SequenceFlow ? outgoing.Type : incoming.Type,
                    Label = outgoing.Label
                };
                context.Graph.AddEdge(newEdge);

                context.Log($"Удален вырожденный шлюз {gateway.Label} ({gateway.Id}), перенаправлено {source.Id} -> {target.Id}");
                removedCount++;
                hasChanges = true;
            }
        } while (hasChanges);

        if (removedCount > 0)
        {
            context.Log($"Всего удалено {removedCount} вырожденных шлюзов");
        }
    }
}

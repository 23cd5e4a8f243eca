/*
 * Removes every edge that is not a message flow and that either enters a start event or leaves an
 * end event, then logs how many were removed.
 */
using System.Threading;
using System.Linq;
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Bpmn.Normalization;

public sealed class ValidateConnectionDirectionRule : IBpmnNormalizationRule
{
    public string Name => "Валидация направления связей (BPMN)";

    public void Apply(BpmnNormalizationContext context, CancellationToken cancellationToken)
    {
        var removedCount = 0;

        // Start-события: входящими могут быть только MessageFlow.
        foreach (var node in context.Graph.Nodes.Where(n => n.Type == NodeType.StartEvent).ToList())
        {
            // ToList copies the matching edges before the loop, so enumeration stays valid if
            // RemoveEdge changes the node's edge lists.
            foreach (var edge in node.IncomingEdges.Where(e => e.Type != EdgeType.MessageFlow).ToList())
            {
                context.RemoveEdge(edge);
                removedCount++;
            }
        }

        // End-события: исходящими могут быть только MessageFlow.
        foreach (var node in context.Graph.Nodes.Where(n => n.Type == NodeType.EndEvent).ToList())
        {
            foreach (var edge in node.OutgoingEdges.Where(e => e.Type != EdgeType.MessageFlow).ToList())
            {
                context.RemoveEdge(edge);
                removedCount++;
            }
        }

        // Logs nothing when the graph had no such edges.
        if (removedCount > 0)
        {
            context.Log($"Удалено {removedCount} связей с неправильным направлением (входящие в start / исходящие из end)");
        }
    }
}

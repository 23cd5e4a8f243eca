/*
 * Removes nodes that have neither incoming nor outgoing edges. Dummy, container, border-attached,
 * pool and lane nodes, and nodes with a GroupId, are always kept.
 */
using System.Linq;
using System.Threading;
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Bpmn.Normalization;

/// <summary>
/// Удаляет узлы, не связанные ни с одним ребром (изолированные).
/// </summary>
public sealed class RemoveIsolatedNodesRule : IBpmnNormalizationRule
{
    public string Name => "Удаление изолированных узлов (BPMN)";

    public void Apply(BpmnNormalizationContext context, CancellationToken cancellationToken)
    {
        // A node whose GroupId is null or empty counts as ungrouped and may be removed.
        var isolatedNodes = context.Graph.Nodes
            .Where(n => !n.IsDummy &&
                        !n.IsContainer &&
                        !n.IsBorderAttached &&
                        n.Type != NodeType.Pool &&
                        n.Type != NodeType.Lane &&
                        n.IncomingEdges.Count == 0 &&
                        n.OutgoingEdges.Count == 0 &&
                        string.IsNullOrEmpty(n.GroupId))
            .ToList();

        // Nodes are gathered into a list first, so RemoveNode does not change the collection being
        // enumerated.
        foreach (var node in isolatedNodes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            context.RemoveNode(node);
        }

        if (isolatedNodes.Count > 0)
        {
            context.Log($"Удалено {isolatedNodes.Count} изолированных узлов");
        }
    }
}

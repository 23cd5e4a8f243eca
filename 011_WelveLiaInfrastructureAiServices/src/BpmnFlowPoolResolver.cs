/*
 * Finds the pool id that owns a layout node by climbing host and parent links upward from that
 * node.
 */
using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

internal static class BpmnFlowPoolResolver
{
    internal static string? Resolve(LayoutNode node)
    {
        var visited = new HashSet<LayoutNode>();
        var current = node;
        // Add returns false on a revisit, so a cyclic parent or host chain stops here and yields
        // null.
        while (visited.Add(current))
        {
            if (current.Type == NodeType.Pool)
            {
                return current.Id;
            }

            var parent = current.IsBorderAttached
                ? (current.HostNode ?? current.ParentNode)
                : current.ParentNode;
            if (parent is null)
            {
                return string.IsNullOrEmpty(current.GroupId) ? null : current.GroupId;
            }

            current = parent;
        }

        return null;
    }
}

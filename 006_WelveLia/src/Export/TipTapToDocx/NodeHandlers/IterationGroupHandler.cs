using System.Linq;

namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

/// <summary>
/// Handles the <c>iterationGroup</c> custom block.
/// Makes one pass over the translated node content for each map element matching the
/// configured element types and exposes that element's metadata through placeholders.
/// </summary>
public static class IterationGroupHandler
{
    /// <summary>
    /// Processes an iteration group node by repeating its content for every matching map element.
    /// </summary>
    public static void Handle(TipTapNode node, ConversionContext context)
    {
        if (node.Content == null)
            return;
        if (context.MapContext == null)
            return;

        var selectedTypeNames = SelectedElementTypes.ParseNames(
            node.Attrs, "iterableElements");
        if (selectedTypeNames.Count == 0)
            return;

        var nodes = context.MapContext.Nodes;
        var connectors = context.MapContext.Connectors ?? Array.Empty<NodeForExport>();
        // Sorted by Id, so nodes and connectors interleave by Id rather than following map order.
        var matchingElements = nodes
            .Where(mapNode => selectedTypeNames.Contains(mapNode.Type))
            .Concat(connectors.Where(connector => selectedTypeNames.Contains(connector.Type)))
            .OrderBy(element => element.Id)
            .ToList();

        foreach (var element in matchingElements)
        {
            // Placeholders in the children read these values. They are set per element before its
            // children are processed.
            context.CurrentNodeProperties = element.Properties;
            context.CurrentElementLabel = element.Label;

            foreach (var child in node.Content)
                NodeDispatcher.Process(child, context);
        }

        // Cleared after the loop, so content after the group sees no element. A nested group also
        // clears the outer group's element for the rest of the outer pass.
        context.CurrentNodeProperties = null;
        context.CurrentElementLabel = null;
    }
}

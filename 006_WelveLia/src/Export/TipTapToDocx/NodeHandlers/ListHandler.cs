using DocumentFormat.OpenXml.Wordprocessing;

namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

/// <summary>
/// Handles list nodes (bulletList and orderedList).
/// </summary>
/// <remarks>
/// Processes list elements by creating Word paragraphs with appropriate list formatting.
/// Each list item becomes a separate paragraph with the list's numbering applied.
/// Supports both bulleted lists (bullet symbol) and ordered lists (numbers 1, 2, 3, etc.).
/// Each list gets its own numbering instance to ensure proper numbering behavior.
/// </remarks>
public static class ListHandler
{
    /// <summary>
    /// Processes a list node and converts it to Word paragraphs with list formatting.
    /// </summary>
    /// <param name="node">The TipTap list node (bulletList or orderedList)</param>
    /// <param name="context">Conversion context for accessing document structure</param>
    /// <remarks>
    /// Steps:
    /// 1. Determine if list is ordered (true) or unordered (false) based on node.Type
    /// 2. Create a new numbering instance using NumberingHelper.CreateNumbering
    /// 3. For each listItem child node:
    ///    a. Create a new Paragraph with NumberingProperties
    ///    b. Process paragraph-level inline content from the list item
    ///    c. Append paragraph to current container
    ///
    /// Note: List items may contain nested content, but currently only paragraph content is supported.
    /// </remarks>
    public static void Handle(TipTapNode node, ConversionContext context)
    {
        var isOrdered = node.Type == "orderedList";
        // Created before the null check, so even a list without content adds a numbering instance.
        var numberingId = NumberingHelper.CreateNumbering(context, isOrdered);

        if (node.Content == null) return;

        foreach (var child in node.Content)
        {
            // Children other than listItem are dropped.
            if (child.Type != "listItem") continue;

            var paragraph = new Paragraph();
            var paraProps = new ParagraphProperties
            {
                NumberingProperties = NumberingHelper.CreateNumberingProperties(numberingId)
            };
            paragraph.ParagraphProperties = paraProps;

            if (child.Content != null)
            {
                // All paragraph children of one item merge into a single Word paragraph. Nested
                // lists and other blocks inside an item are dropped.
                foreach (var listChild in child.Content)
                {
                    if (listChild.Type == "paragraph")
                        TextRunHelpers.AppendInlineContent(paragraph, listChild, context);
                }
            }

            // An item without content still yields a numbered paragraph with no text.
            context.CurrentContainer.AppendChild(paragraph);
        }
    }
}

using System.Text.Json;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

/// <summary>
/// Handles heading nodes (h1-h6).
/// </summary>
/// <remarks>
/// Processes heading elements by creating Word paragraphs with appropriate heading styles.
/// The heading level (1-6) is extracted from the node's attributes and applied as a
/// predefined Word style (Heading1-Heading6). Inline content (bold, italic, etc.) within
/// the heading is preserved and rendered with proper formatting.
/// </remarks>
public static class HeadingHandler
{
    /// <summary>
    /// Processes a heading node and converts it to a Word paragraph with heading style.
    /// </summary>
    /// <param name="node">The TipTap heading node (h1-h6)</param>
    /// <param name="context">Conversion context for accessing document structure</param>
    /// <remarks>
    /// Steps:
    /// 1. Extract heading level from node attrs (defaults to 1)
    /// 2. Create Paragraph with ParagraphStyleId matching the level ("Heading1" - "Heading6")
    /// 3. Process inline content using AppendInlineContent
    /// 4. Append paragraph to current container
    /// </remarks>
    public static void Handle(TipTapNode node, ConversionContext context)
    {
        var level = 1;
        // GetInt32 throws if level is not an integer. No range check is made, so only levels 1–6
        // match the styles added by DefaultStylesProvider.
        if (node.Attrs?.TryGetValue("level", out var levelElement) == true)
            level = levelElement.GetInt32();

        var paragraph = new Paragraph();
        var paragraphProps = new ParagraphProperties
        {
            ParagraphStyleId = new ParagraphStyleId { Val = $"Heading{level}" }
        };

        // Only a string alignment is applied. Other value kinds leave the style's alignment, and a
        // null string falls back to "left".
        if (node.Attrs?.TryGetValue("textAlign", out var textAlignElement) == true &&
            textAlignElement.ValueKind == JsonValueKind.String)
        {
            paragraphProps.Justification = new Justification
            {
                Val = TextRunHelpers.ParseJustification(textAlignElement.GetString() ?? "left")
            };
        }

        paragraph.ParagraphProperties = paragraphProps;

        TextRunHelpers.AppendInlineContent(paragraph, node, context);

        context.CurrentContainer.AppendChild(paragraph);
    }
}

/*
 * Turns one paragraph node into one Word paragraph. It sets the justification from a string
 * textAlign attribute, lets TextRunHelpers fill in the inline runs, and appends the result to the
 * current container.
 */
using System.Text.Json;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

/// <summary>
/// 处理 paragraph 节点
/// </summary>
public static class ParagraphHandler
{
    public static void Handle(TipTapNode node, ConversionContext context)
    {
        var paragraph = new Paragraph();

        // 对齐方式：从 attrs.textAlign 读取
        if (node.Attrs?.TryGetValue("textAlign", out var alignAttr) == true
            && alignAttr.ValueKind == JsonValueKind.String)
        {
            // A null string becomes "left". A textAlign value that is not a string leaves the
            // paragraph with no properties at all.
            var alignment = alignAttr.GetString() ?? "left";
            paragraph.ParagraphProperties = new ParagraphProperties
            {
                Justification = new Justification
                {
                    Val = TextRunHelpers.ParseJustification(alignment)
                }
            };
        }

        // 处理内联内容（文本、placeholder）
        TextRunHelpers.AppendInlineContent(paragraph, node, context);

        context.CurrentContainer.AppendChild(paragraph);
    }
}

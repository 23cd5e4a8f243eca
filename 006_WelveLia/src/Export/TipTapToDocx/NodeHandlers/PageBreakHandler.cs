/*
 * Adds a paragraph whose only run holds a page-type break, so the content that follows starts on a
 * new page.
 */
using DocumentFormat.OpenXml.Wordprocessing;

namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

/// <summary>
/// 处理 pageBreak 节点：插入硬分页
/// </summary>
public static class PageBreakHandler
{
    public static void Handle(ConversionContext context)
    {
        var run = new Run(new Break { Type = BreakValues.Page });
        var paragraph = new Paragraph(run);
        context.CurrentContainer.AppendChild(paragraph);
    }
}

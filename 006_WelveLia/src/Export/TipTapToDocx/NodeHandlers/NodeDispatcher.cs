/*
 * Routes each TipTap node to a static handler chosen by its Type string. Before routing, it drops
 * types that are not allowed while the context is inside a table cell. For any unrecognized type
 * it recurses into the child nodes, so their content still reaches the current container.
 */
namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

/// <summary>
/// 节点类型分发器：根据 TipTapNode.Type 路由到对应的处理器
/// </summary>
public static class NodeDispatcher
{
    // 普通表格单元格内禁止使用的内容类型
    private static readonly HashSet<string> ForbiddenInTableCell = new()
    {
        "table",           // 嵌套表格
        "stepsTable",      // 呼叫分支表（内含 table）
        "sectionBreak",    // 分节符
        "mapImage",        // 地图图片
        "tableOfContents", // 目录
        "iterationGroup"   // 循环组（可含表格）
    };

    public static void Process(TipTapNode node, ConversionContext context)
    {
        // A forbidden node inside a cell is skipped together with all of its children, and nothing
        // is written in its place.
        if (ForbiddenInTableCell.Contains(node.Type) && context.IsInsideTableCell)
        {
            return;
        }

        switch (node.Type)
        {
            case "heading":
                HeadingHandler.Handle(node, context);
                break;
            case "paragraph":
                ParagraphHandler.Handle(node, context);
                break;
            case "bulletList":
            case "orderedList":
                ListHandler.Handle(node, context);
                break;
            case "table":
                TableHandler.Handle(node, context);
                break;
            case "pageBreak":
                PageBreakHandler.Handle(context);
                break;
            case "sectionBreak":
                SectionBreakHandler.Handle(node, context);
                break;
            case "iterationGroup":
                IterationGroupHandler.Handle(node, context);
                break;
            case "allValues":
                AllValuesHandler.Handle(node, context);
                break;
            case "stepsTable":
                StepsTableHandler.Handle(node, context);
                break;
            case "mapImage":
                // The map handler takes no node, because it reads the image from the context.
                MapImageHandler.Handle(context);
                break;
            case "tableOfContents":
                TableOfContentsHandler.Handle(context);
                break;
            // An unknown node adds no wrapping element of its own: its children are dispatched one
            // by one into the same container, in order.
            default:
                // 未知节点类型：递归处理子节点以防止内容丢失
                if (node.Content is not null)
                {
                    foreach (var child in node.Content)
                    {
                        Process(child, context);
                    }
                }
                break;
        }
    }
}

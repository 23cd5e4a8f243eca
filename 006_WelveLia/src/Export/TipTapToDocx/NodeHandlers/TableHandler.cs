/*
 * Converts a TipTap table node into a Word table appended to the current container.
 * TableGridBuilder first flattens the node into rows of cells on a column grid, with spans and
 * vertical merges already resolved. ResolveColumnWidths then turns that grid into fixed twip
 * widths that add up to ContentWidthTwips. BuildRow walks each row's cells with a running column
 * index, so every cell gets the summed width of the columns it spans. BuildCell sends the cell's
 * content back through NodeDispatcher with the cell pushed as the current container.
 */
using System.Globalization;
using System.Text.Json;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

/// <summary>
/// Обработчик таблиц TipTap: сетка колонок, объединённые ячейки и жирная шапка.
/// </summary>
public static class TableHandler
{
    private const string DefaultHeaderFill = "E8E8E8";
    /// <summary>
    /// Fixed total width in twips that ResolveColumnWidths distributes across the grid columns.
    /// </summary>
    private const int ContentWidthTwips = 9354;

    public static void Handle(TipTapNode node, ConversionContext context)
    {
        var layout = TableGridBuilder.Build(node.Content);
        // With no rows nothing is appended. The zero-column case must also stop here, because
        // ResolveColumnWidths indexes widths[columns - 1].
        if (layout.Rows.Count == 0 || layout.ColumnCount == 0)
        {
            return;
        }

        var tableStyleId = TableStyleResolver.ResolveTableStyleId(context.MainPart);
        var columnWidths = ResolveColumnWidths(layout);

        var table = new Table(BuildTableProperties(tableStyleId));
        table.AppendChild(BuildTableGrid(columnWidths));

        foreach (var layoutRow in layout.Rows)
        {
            // A row with no cells is skipped rather than written as an empty w:tr.
            if (layoutRow.Cells.Count == 0)
            {
                continue;
            }

            table.AppendChild(BuildRow(layoutRow, columnWidths, context));
        }

        context.CurrentContainer.AppendChild(table);
    }

    /// <summary>
    /// With a named table style the look comes from it. Without one, single grid
    /// lines are set here explicitly.
    /// </summary>
    private static TableProperties BuildTableProperties(string? tableStyleId)
    {
        var properties = new TableProperties();
        if (tableStyleId is not null)
        {
            properties.AppendChild(new TableStyle { Val = tableStyleId });
        }

        // Pct width 5000 is in fiftieths of a percent, so the table spans the full text width.
        // Children are appended in the order the schema requires: style, then width, then borders,
        // then layout.
        properties.AppendChild(new TableWidth
        {
            Type = TableWidthUnitValues.Pct,
            Width = "5000",
        });

        if (tableStyleId is null)
        {
            // Border sizes are in eighths of a point, so 4 gives half-point lines.
            properties.AppendChild(new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4U },
                new LeftBorder { Val = BorderValues.Single, Size = 4U },
                new BottomBorder { Val = BorderValues.Single, Size = 4U },
                new RightBorder { Val = BorderValues.Single, Size = 4U },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4U },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4U }));
        }

        // The fully qualified name selects the OpenXml element, not the layout type named
        // TableLayout that ResolveColumnWidths takes. A fixed layout makes Word use the grid
        // widths instead of autofitting to content.
        properties.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.TableLayout { Type = TableLayoutValues.Fixed });
        return properties;
    }

    private static IReadOnlyList<int> ResolveColumnWidths(TableLayout layout)
    {
        var columns = layout.ColumnCount;
        var widths = new int[columns];
        // Editor ratios are used only when there is exactly one per column; otherwise the total is
        // 0 and columns share the width equally.
        var totalRatio = layout.ColumnWidths.Count == columns ? layout.ColumnWidths.Sum() : 0d;

        if (totalRatio <= 0)
        {
            for (var index = 0; index < columns; index++)
            {
                // Integer division, e.g. 4 columns: 9354 / 4 = 2338 each, sum 9352, so the final
                // line adds 2 and the last column becomes 2340.
                widths[index] = ContentWidthTwips / columns;
            }
        }
        else
        {
            for (var index = 0; index < columns; index++)
            {
                // Each ratio is scaled to its share of the total, e.g. ratios [1, 2] give 3118 and
                // 6236. Math.Round uses banker's rounding, so 2338.5 becomes 2338.
                widths[index] = (int)Math.Round(layout.ColumnWidths[index] / totalRatio * ContentWidthTwips);
            }
        }

        // The last column absorbs the rounding remainder, so widths sum to the content width.
        widths[columns - 1] += ContentWidthTwips - widths.Sum();
        return widths;
    }

    private static int CellWidth(IReadOnlyList<int> columnWidths, int column, int gridSpan)
    {
        var width = 0;
        // The bound on columnWidths.Count clips a span that runs past the grid. For example,
        // column 1 with span 2 over [3118, 3118, 3118] gives 6236.
        for (var offset = 0; offset < gridSpan && column + offset < columnWidths.Count; offset++)
        {
            width += columnWidths[column + offset];
        }

        return width;
    }

    private static TableGrid BuildTableGrid(IReadOnlyList<int> columnWidths)
    {
        var grid = new TableGrid();
        foreach (var width in columnWidths)
        {
            grid.AppendChild(new GridColumn { Width = width.ToString(CultureInfo.InvariantCulture) });
        }

        return grid;
    }

    private static TableRow BuildRow(TableLayoutRow layoutRow, IReadOnlyList<int> columnWidths, ConversionContext context)
    {
        var row = new TableRow();
        if (layoutRow.IsHeaderRow)
        {
            // TableHeader marks the row to repeat at the top of each page the table continues
            // onto.
            row.AppendChild(new TableRowProperties(new TableHeader()));
        }

        var column = 0;
        foreach (var layoutCell in layoutRow.Cells)
        {
            var width = CellWidth(columnWidths, column, layoutCell.GridSpan);
            row.AppendChild(BuildCell(layoutCell, width, context));
            // The column advances by the span, and vertical-merge continuation cells still occupy
            // their grid positions.
            column += layoutCell.GridSpan;
        }

        return row;
    }

    private static TableCell BuildCell(TableLayoutCell layoutCell, int width, ConversionContext context)
    {
        var cell = new TableCell();
        var isHeaderCell = layoutCell.Source?.Type == "tableHeader";
        cell.TableCellProperties = BuildCellProperties(layoutCell, width, isHeaderCell);

        // Continuation cells of a vertical merge get no content; the restart cell above carries
        // it.
        if (layoutCell.VerticalMerge != TableCellMerge.Continue && layoutCell.Source?.Content is { } content)
        {
            // Pushing the cell makes dispatched children append into it. The finally block
            // restores the outer container even if a child throws.
            context.PushContainer(cell);
            try
            {
                foreach (var child in content)
                {
                    NodeDispatcher.Process(child, context);
                }
            }
            finally
            {
                context.PopContainer();
            }

            if (isHeaderCell)
            {
                // Bolding runs after the content is built, so it reaches every run the children
                // produced, including runs in nested tables.
                MakeBold(cell);
            }
        }

        // A cell must end with a paragraph — the schema forbids a final w:tbl.
        if (cell.LastChild is not Paragraph)
        {
            cell.AppendChild(new Paragraph());
        }

        return cell;
    }

    private static TableCellProperties BuildCellProperties(TableLayoutCell layoutCell, int width, bool isHeaderCell)
    {
        var properties = new TableCellProperties();
        // Children are appended in schema order: tcW, gridSpan, vMerge, shd, vAlign.
        properties.AppendChild(new TableCellWidth
        {
            Type = TableWidthUnitValues.Dxa,
            Width = width.ToString(CultureInfo.InvariantCulture),
        });

        if (layoutCell.GridSpan > 1)
        {
            properties.AppendChild(new GridSpan { Val = layoutCell.GridSpan });
        }

        if (layoutCell.VerticalMerge is TableCellMerge.Restart or TableCellMerge.Continue)
        {
            properties.AppendChild(new VerticalMerge
            {
                Val = layoutCell.VerticalMerge == TableCellMerge.Restart
                    ? MergedCellValues.Restart
                    : MergedCellValues.Continue,
            });
        }

        // User formatting from editor attributes; header cells fall back to the default fill.
        var backgroundColor = ReadFill(layoutCell.Source) ?? (isHeaderCell ? DefaultHeaderFill : null);
        if (backgroundColor is not null)
        {
            properties.AppendChild(new Shading
            {
                Val = ShadingPatternValues.Clear,
                Color = "auto",
                Fill = backgroundColor,
            });
        }

        // Vertical alignment from editor attributes.
        var verticalAlign = ReadVerticalAlignment(layoutCell.Source);
        if (verticalAlign is not null)
        {
            properties.AppendChild(new TableCellVerticalAlignment { Val = verticalAlign.Value });
        }

        return properties;
    }

    /// <summary>
    /// Делает все пробеги ячейки полужирными.
    /// </summary>
    private static void MakeBold(TableCell cell)
    {
        // The runs are snapshotted with ToList before the loop, because adding RunProperties
        // changes the tree being walked.
        foreach (var run in cell.Descendants<Run>().ToList())
        {
            var runProperties = run.RunProperties ??= new RunProperties();
            runProperties.Bold ??= new Bold();
        }
    }

    /// <summary>Цвет заливки ячейки как 6-значный HEX в верхнем регистре либо null.</summary>
    private static string? ReadFill(TipTapNode? cellNode)
    {
        var raw = ReadStringAttribute(cellNode, "backgroundColor");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Surrounding whitespace and leading '#' characters are stripped. Three-digit shorthand is
        // doubled: "#abc" becomes "AABBCC", while "red" becomes "rreedd" and fails the hex check,
        // so it returns null.
        var hex = raw.Trim().TrimStart('#');
        if (hex.Length == 3)
        {
            hex = string.Concat(hex.Select(symbol => new string(symbol, 2)));
        }

        return hex.Length == 6 && hex.All(Uri.IsHexDigit) ? hex.ToUpperInvariant() : null;
    }

    private static TableVerticalAlignmentValues? ReadVerticalAlignment(TipTapNode? cellNode)
    {
        // Matching is case-insensitive, and "middle" and "center" both map to Center. Any other
        // value leaves alignment unset.
        return ReadStringAttribute(cellNode, "verticalAlign")?.Trim().ToLowerInvariant() switch
        {
            "top" => TableVerticalAlignmentValues.Top,
            "middle" or "center" => TableVerticalAlignmentValues.Center,
            "bottom" => TableVerticalAlignmentValues.Bottom,
            _ => null,
        };
    }

    private static string? ReadStringAttribute(TipTapNode? node, string attributeName)
    {
        if (node?.Attrs is null || !node.Attrs.TryGetValue(attributeName, out var value))
        {
            return null;
        }

        // Attributes present but not JSON strings (numbers, null) are treated as absent.
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
}

/*
 * Turns a list of TipTap table row nodes into a rectangular grid layout with horizontal spans,
 * vertical merge markers, header flags and optional column widths. Build walks the rows in order
 * and keeps a map, keyed by start column, of row-spanning cells that still cover later rows. A
 * row's new rowspans join that map only after the row is finished, through AdvanceMerges. Once
 * every row is placed, PadRows extends short rows to the widest row, and ReadColumnWidths reads
 * colwidth attributes from the padded grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

public static class TableGridBuilder
{
    /// <summary>
    /// Upper bound that ReadSpan applies to both colspan and rowspan values.
    /// </summary>
    private const int MaxSpan = 63;

    public static TableLayout Build(IReadOnlyList<TipTapNode> rows)
    {
        var sourceRows = rows?.Where(node => node.Type == "tableRow").ToList() ?? [];
        var layoutRows = new List<TableLayoutRow>(sourceRows.Count);
        // Maps a start column to a merge from an earlier row that still covers the current row.
        var carried = new Dictionary<int, CarriedMerge>();
        var columnCount = 0;

        foreach (var row in sourceRows)
        {
            var cells = row.Content?
                .Where(node => node.Type is "tableCell" or "tableHeader")
                .ToList() ?? [];
            var layoutCells = new List<TableLayoutCell>(cells.Count);
            var started = new Dictionary<int, CarriedMerge>();
            var column = 0;
            var index = 0;
            // The loop continues after the real cells run out while a carried merge starts at or
            // right of the current column, so merges past the last real cell are still emitted.
            while (index < cells.Count || carried.Keys.Any(start => start >= column))
            {
                if (carried.TryGetValue(column, out var merge))
                {
                    layoutCells.Add(new TableLayoutCell(merge.Source, merge.GridSpan, TableCellMerge.Continue));
                    column += merge.GridSpan;
                    continue;
                }

                if (index >= cells.Count)
                {
                    // A merge at the current column was already handled above, so one strictly
                    // right of it must exist. For example, at column 1 with a merge at column 3,
                    // this adds an empty cell spanning 2.
                    var gap = carried.Keys.Where(start => start > column).Min() - column;
                    layoutCells.Add(new TableLayoutCell(null, gap, TableCellMerge.None));
                    column += gap;
                    continue;
                }

                var cell = cells[index++];
                var span = ReadSpan(cell, "colspan");
                var rowSpan = ReadSpan(cell, "rowspan");
                layoutCells.Add(new TableLayoutCell(cell, span,
                    rowSpan > 1 ? TableCellMerge.Restart : TableCellMerge.None));

                if (rowSpan > 1)
                {
                    // The merge goes into started rather than carried so it cannot affect the
                    // current row. RemainingRows counts only the rows below, so a rowspan of 3
                    // stores 2.
                    started[column] = new CarriedMerge(cell, span, rowSpan - 1);
                }

                column += span;
            }

            // A row counts as a header only if it has cells and every one of them is a
            // tableHeader.
            layoutRows.Add(new TableLayoutRow(layoutCells, cells.Count > 0 && cells.All(cell => cell.Type == "tableHeader")));
            columnCount = Math.Max(columnCount, column);
            carried = AdvanceMerges(carried, started);
        }

        var normalizedRows = PadRows(layoutRows, columnCount);

        return new TableLayout(columnCount, normalizedRows, ReadColumnWidths(normalizedRows, columnCount));
    }

    private static List<double> ReadColumnWidths(List<TableLayoutRow> rows, int columnCount)
    {
        var widths = new double[columnCount];
        foreach (var row in rows)
        {
            var column = 0;
            foreach (var cell in row.Cells)
            {
                if (cell.VerticalMerge != TableCellMerge.Continue)
                {
                    ApplyCellWidths(cell, column, widths);
                }

                column += cell.GridSpan;
            }
        }

        // Returns an empty list if any column got no positive width, so widths are all-or-nothing.
        return widths.Any(width => width <= 0) ? [] : widths.ToList();
    }

    private static void ApplyCellWidths(TableLayoutCell cell, int column, double[] widths)
    {
        if (cell.Source?.Attrs == null
            || !cell.Source.Attrs.TryGetValue("colwidth", out var colWidth)
            || colWidth.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return;
        }

        var offset = 0;
        foreach (var item in colWidth.EnumerateArray())
        {
            var target = column + offset++;
            // The first positive width for a column wins. Array entries that fall past the grid
            // are ignored.
            if (target >= widths.Length || widths[target] > 0
                || item.ValueKind != System.Text.Json.JsonValueKind.Number
                || !item.TryGetDouble(out var width)
                || width <= 0)
            {
                continue;
            }

            widths[target] = width;
        }
    }

    private static List<TableLayoutRow> PadRows(List<TableLayoutRow> rows, int columnCount)
    {
        var result = new List<TableLayoutRow>(rows.Count);
        foreach (var row in rows)
        {
            var span = row.Cells.Sum(cell => cell.GridSpan);
            // Rows with no cells are left unpadded.
            if (row.Cells.Count == 0 || span >= columnCount)
            {
                result.Add(row);
                continue;
            }

            var cells = new List<TableLayoutCell>(row.Cells)
            {
                new(null, columnCount - span, TableCellMerge.None)
            };
            result.Add(row with { Cells = cells });
        }

        return result;
    }

    private static Dictionary<int, CarriedMerge> AdvanceMerges(
        Dictionary<int, CarriedMerge> carried,
        Dictionary<int, CarriedMerge> started)
    {
        var next = new Dictionary<int, CarriedMerge>(carried.Count + started.Count);
        foreach (var (column, merge) in carried)
        {
            // Trace for rowspan 3: it is stored with 2 remaining, becomes 1 after the next row,
            // and is dropped after the row after that, so it covers exactly two rows below its
            // own.
            if (merge.RemainingRows > 1)
            {
                next[column] = merge with { RemainingRows = merge.RemainingRows - 1 };
            }
        }

        foreach (var (column, merge) in started)
        {
            // A merge started in this row replaces any carried merge at the same column.
            next[column] = merge;
        }

        return next;
    }

    private static int ReadSpan(TipTapNode cell, string attributeName)
    {
        if (cell.Attrs == null || !cell.Attrs.TryGetValue(attributeName, out var value))
        {
            return 1;
        }

        // A missing value, a non-number or a number outside Int32 range gives 1. Otherwise the
        // value is clamped, so 0 becomes 1 and 100 becomes 63.
        return value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetInt32(out var span)
            ? Math.Clamp(span, 1, MaxSpan)
            : 1;
    }

    private sealed record CarriedMerge(
        TipTapNode Source,
        int GridSpan,
        int RemainingRows);
}

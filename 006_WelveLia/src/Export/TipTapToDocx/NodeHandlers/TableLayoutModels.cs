namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

/// <summary>
/// One rendered Word table cell with its source TipTap node, grid span and vertical merge state.
/// </summary>
public sealed record TableLayoutCell(
    TipTapNode Source,
    int GridSpan,
    TableCellMerge VerticalMerge);

/// <summary>
/// A table row as a list of <see cref="TableLayoutCell"/> entries, with a flag for header rows.
/// </summary>
public sealed record TableLayoutRow(
    IReadOnlyList<TableLayoutCell> Cells,
    bool IsHeaderRow);

/// <summary>
/// Word-table layout with its column count, rows and column widths.
/// </summary>
public sealed record TableLayout(
    int ColumnCount,
    IReadOnlyList<TableLayoutRow> Rows,
    IReadOnlyList<double> ColumnWidths);

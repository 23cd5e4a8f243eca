/*
 * Immutable record for one row/column intersection, holding its axis values and blocks.
 */
namespace WelveLia.Domain.ProcessModeling.Entities.Matrix;

public sealed record MatrixCell(string? RowValue, string? ColumnValue, IReadOnlyList<MatrixCellBlock> Blocks);

/*
 * Holds a finished matrix: sorted row and column headers plus its populated cells.
 */
namespace WelveLia.Domain.ProcessModeling.Entities.Matrix;

public sealed record MatrixGrid(
  IReadOnlyList<string> RowValues,
  IReadOnlyList<string> ColumnValues,
  IReadOnlyList<MatrixCell> Cells
);

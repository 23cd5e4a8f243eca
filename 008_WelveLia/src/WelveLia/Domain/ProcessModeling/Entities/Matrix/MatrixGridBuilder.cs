/*
 * Turns a resolution result into a grid by grouping its records into cells.
 */
namespace WelveLia.Domain.ProcessModeling.Entities.Matrix;

public static class MatrixGridBuilder
{
  public static MatrixGrid Build(MatrixResolutionResult result)
  {
    // Records with the same row and column pair form one cell, with one block per record in input
    // order. Pairs with no record get no cell, so the grid is sparse.
    var cells = result.Records
      .GroupBy(record => (record.RowValue, record.ColumnValue))
      .Select(group => new MatrixCell(
        group.Key.RowValue,
        group.Key.ColumnValue,
        group
          .Select(record => new MatrixCellBlock(record.CellValue, record.CellAdditionalValue, record.AdditionalValues))
          .ToList()
      ))
      .ToList();

    // Headers pass through unchanged from the result.
    return new(result.RowValues, result.ColumnValues, cells);
  }
}

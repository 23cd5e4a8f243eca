/*
 * Holds one entry inside a matrix cell: its value, extra value and additional values.
 */
namespace WelveLia.Domain.ProcessModeling.Entities.Matrix;

public sealed record MatrixCellBlock(
  string CellValue,
  string CellAdditionalValue,
  IReadOnlyList<MatrixAdditionalValue> AdditionalValues
);

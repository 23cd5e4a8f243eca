/*
 * Holds one resolved value for a node, with an optional row and column position.
 */
namespace WelveLia.Domain.ProcessModeling.Entities.Matrix;

public sealed record MatrixRecord(
  Guid NodeId,
  string? RowValue,
  string? ColumnValue,
  string CellValue,
  string? CellAdditionalValue,
  IReadOnlyList<MatrixAdditionalValue> AdditionalValues
);

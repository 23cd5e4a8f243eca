/*
 * Cell record addressed by an optional row value and a required column value, holding its blocks.
 */
namespace WelveLia.Application.DTOs.Matrix;

public sealed record MatrixCellDto
{
    public string? RowValue { get; init; }
    public required string ColumnValue { get; init; }
    public required List<MatrixCellBlockDto> Blocks { get; init; }

}

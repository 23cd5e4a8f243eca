/*
 * Cell block record with a required value, an optional additional value string and a required list
 * of additional values.
 */
namespace WelveLia.Application.DTOs.Matrix;

public sealed record MatrixCellBlockDto
{
    public required string CellValue { get; init; }

    public string? CellAdditionalValue { get; init; }

    public required List<MatrixAdditionalValueDto> AdditionalValues { get; init; }
}

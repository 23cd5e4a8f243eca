/*
 * Immutable record that carries a single required string value.
 */
namespace WelveLia.Application.DTOs.Matrix;

public sealed record MatrixAdditionalValueDto
{
    public required string Value { get; init; }
}

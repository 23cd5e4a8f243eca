using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Application.DTOs.Matrix;

/// <summary>
/// Axis selector for the matrix: either a user PropertyTemplate
/// id or a system-property id from SystemPropertyKind.
/// </summary>
public sealed record MatrixAxisWriteDto
{
    /// <summary>
    /// Each member defaults to null, so setting one leaves the other null.
    /// </summary>
    public int? PropertyTemplateId { get; init; }
    public SystemPropertyKind? SystemProperty { get; init; }
}

using WelveLia.Domain.ProcessModeling.Entities.Matrix;

namespace WelveLia.Application.DTOs.Matrix;

/// <summary>
/// A matrix with its three axes; an axis is null when neither its template nor its system property is set.
/// </summary>
public sealed record MatrixDto
{
    public Guid Id { get; init; }
    public string? Name { get; init; }
    public string? Description { get; init; }
    public MatrixAxisDto? Row { get; init; }
    public MatrixAxisDto? Column { get; init; }
    public MatrixAxisDto? Cell { get; init; }
    public List<MatrixAxisDto> AdditionalProperties { get; init; } = [];
}

/// <summary>A matrix in the list: id, name and description.</summary>
public sealed record MatrixListItemDto
{
    public Guid Id { get; init; }
    public string? Name { get; init; }
    public string? Description { get; init; }
}

/// <summary>The axes of a matrix to create or update; a null Row clears the row axis.</summary>
public sealed record MatrixWriteDto
{
    public string? Name { get; init; }
    public string? Description { get; init; }
    public MatrixAxisWriteDto? Row { get; init; }
    public required MatrixAxisWriteDto Column { get; init; }
    public required MatrixAxisWriteDto Cell { get; init; }
    public List<MatrixAxisWriteDto> AdditionalProperties { get; init; } = [];
}

/// <summary>A built grid, or empty lists with the reason the matrix is blocked.</summary>
public sealed record MatrixGridDto
{
    public PropertyAvailabilityIssue? BlockedReason { get; init; }
    public List<string> RowValues { get; init; } = [];
    public List<string> ColumnValues { get; init; } = [];
    public List<MatrixCellDto> Cells { get; init; } = [];
}

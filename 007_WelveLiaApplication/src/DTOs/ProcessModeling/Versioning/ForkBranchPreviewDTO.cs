using WelveLia.Application.DTOs.ProcessModeling.Validation;

namespace WelveLia.Application.DTOs.ProcessModeling.Versioning;

/// <summary>Preview information about branch fork.</summary>
public sealed record ForkBranchPreviewDto
{
    /// <summary>Map identifier.</summary>
    public required Guid MapId { get; init; }

    /// <summary>Identifier of branch on which fork was called.</summary>
    public required Guid ParentBranchId { get; init; }

    /// <summary>Seconds until the preview expires.</summary>
    public int ExpiresInSeconds { get; init; } = 300;

    /// <summary>Property validation preview result.</summary>
    public PropertyValidationResultDto? PropertyValidation { get; init; }
}

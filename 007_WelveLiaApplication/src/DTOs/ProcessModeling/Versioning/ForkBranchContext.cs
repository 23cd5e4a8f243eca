namespace WelveLia.Application.DTOs.ProcessModeling.Versioning;

/// <summary>
/// Represents the snapshot of state at the time of the fork operation that is
/// used during execution.
/// </summary>
public sealed record ForkBranchContext
{
    /// <summary>Map identifier.</summary>
    public required Guid MapId { get; init; }

    /// <summary>Identifier of branch on which apply was called.</summary>
    public required Guid ParentBranchId { get; init; }

    /// <summary>Parent branch latest version number at the time of the fork.</summary>
    public required long ParentVersion { get; init; }

    /// <summary>Identifier of user who applied the fork.</summary>
    public required Guid UserId { get; init; }

    /// <summary>Timestamp when the fork preview was created.</summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Property actualization data.</summary>
    public PropertyActualizationData? PropertyActualizationData { get; set; }
}

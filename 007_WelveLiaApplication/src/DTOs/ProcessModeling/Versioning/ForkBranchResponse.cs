namespace WelveLia.Application.DTOs.ProcessModeling.Versioning;

/// <summary>Result of a successful branch fork.</summary>
public record ForkBranchResponse
{
    /// <summary>Map identifier.</summary>
    public Guid MapId { get; init; }

    /// <summary>The newly created branch identifier.</summary>
    public Guid BranchId { get; init; }
}

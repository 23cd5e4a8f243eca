namespace WelveLia.Application.DTOs.ProcessModeling.Versioning;

/// <summary>Information about a draft branch.</summary>
public sealed record DraftBranchDto
{
    /// <summary>Branch identifier.</summary>
    public Guid BranchId { get; init; }

    /// <summary>Timestamp when the branch was created.</summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Use for sorting non‑main branches from the oldest to the newest.</summary>
    public long Variant { get; init; }

    /// <summary>Whether this draft branch is the most recent one.</summary>
    public bool IsLatest { get; init; }

    /// <summary>Value for branch label. Only used for branches with version.</summary>
    public string? Label { get; init; }
}

namespace WelveLia.Application.DTOs.ProcessModeling.Versioning;

/// <summary>Information about a branch version.</summary>
public sealed record BranchVersionDto
{
    /// <summary>Branch identifier.</summary>
    public Guid BranchId { get; init; }

    /// <summary>Timestamp when the branch was created.</summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Version number (null for unpublished drafts).</summary>
    public int? VersionNumber { get; init; }

    /// <summary>Whether this branch is currently in published state.</summary>
    public bool IsPublished { get; init; }

    /// <summary>Whether this branch is approved.</summary>
    public bool IsApproved { get; init; }

    /// <summary>Whether this branch was published at some point in history.</summary>
    public bool WasPublished { get; init; }
}

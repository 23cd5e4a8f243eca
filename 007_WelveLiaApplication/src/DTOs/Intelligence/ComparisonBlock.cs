namespace WelveLia.Application.DTOs.Intelligence;

/// <summary>
/// A/comparison block for baseline vs candidate comparison.
/// Maps to the <c>a2-comparison</c> markdown code fence language.
/// </summary>
public sealed record ComparisonBlock : AiBlock
{
    /// <summary>Comparison identifier.</summary>
    public required string ComparisonId { get; init; }

    /// <summary>Baseline snapshot identifier.</summary>
    public required string BaselineSnapshotId { get; init; }

    /// <summary>Candidate snapshot identifier.</summary>
    public required string CandidateSnapshotId { get; init; }

    /// <summary>Comparison title for display.</summary>
    public string? Title { get; init; }

    /// <summary>Comparison mode: quick, investigation.</summary>
    public required string Mode { get; init; }
}

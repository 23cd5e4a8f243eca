namespace WelveLia.ViewModels.Intelligence;

/// <summary>
/// Intent selector for a map-generation request.
/// </summary>
public sealed record MapGenerationIntent
{
    /// <summary>
    /// Intent and Notation are required members, so every object initializer must set both or it
    /// will not compile.
    /// </summary>
    public required string Intent { get; init; }
    public Guid? MapId { get; init; }
    public Guid? BranchId { get; init; }
    /// <summary>Current map revision the request is operating against.</summary>
    public long? Revision { get; init; }
    public required string Notation { get; init; }
    public int ClarificationRound { get; init; }
    public Guid? GenerationId { get; init; }
}

public sealed record ChainContextDto(IReadOnlyList<string> Activities);

/*
 * Outcome of one map generation: its ids, status, optional map, branch and expected revision, a
 * clarification question or error code, warnings, and the generated map.
 */
using WelveLia.Application.DTOs.ProcessModeling.Map;

namespace WelveLia.Application.DTOs.Intelligence;

public sealed record MapGenerationResult
{
    public const int CurrentContractVersion = 1;

    public required MapGenerationStatus Status { get; init; }
    public required Guid CorrelationId { get; init; }
    public required Guid SessionId { get; init; }
    public required Guid MessageId { get; init; }
    public required Guid GenerationId { get; init; }
    public Guid? MapId { get; init; }
    public Guid? BranchId { get; init; }
    public long? ExpectedRevision { get; init; }
    /// <summary>
    /// Stamped with the current contract version unless set.
    /// </summary>
    public int ContractVersion { get; init; } = CurrentContractVersion;
    public int ClarificationRound { get; init; }
    /// <summary>
    /// Allows three clarifications unless overridden; ClarificationRound starts at zero.
    /// </summary>
    public int MaxClarifications { get; init; } = 3;
    public string? Question { get; init; }
    public string? ErrorCode { get; init; }
    /// <summary>
    /// Empty rather than null when no warnings are given.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public MapDto? Artifact { get; init; }
}

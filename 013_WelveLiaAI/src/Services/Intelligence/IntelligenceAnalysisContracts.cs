/*
 * Declares immutable data records: one describing a request to build context for a user, and
 * several small value records for proof facts, contributing cases, graph display ranges, value
 * impact and chart points. Records give value equality, and init-only properties fix values once
 * the object is built.
 */
using WelveLia.AI.Models.Interaction;
using WelveLia.AI.Services.Metrics;
using WelveLia.AI.Services.ProcessDescriptions;
using System.Text.Json;

namespace WelveLia.AI.Services.Intelligence;

public sealed record BuildContextRequest
{
    /// <summary>
    /// Required, so every object initializer must set it.
    /// </summary>
    public required string UserId { get; init; }
    public Guid? SessionId { get; init; }
    public string? PageId { get; init; }
    public string? UiCulture { get; init; }
    public string? UserRole { get; init; }
    public Guid? ActiveDiscoveryContextId { get; init; }
    public Dictionary<string, JsonElement>? EntityContext { get; init; }
    public AiInteractionContext? Interaction { get; init; }
    /// <summary>
    /// Defaults to an empty list, so an omitted value reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<ProcessModelOverview> SelectedMapOverviews { get; init; } = [];
    public IReadOnlyList<Guid> AttachmentIds { get; init; } = [];
    /// <summary>
    /// Unlike the lists above, this has no default and stays null when omitted.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<string>>? SelectedChains { get; init; }
}

public sealed record ProofFact(string Label, string Expected, string Actual, ProofFactStatus Status, MetricProvenance Provenance);

public sealed record ProofContributor(string CaseId, double ValueMinutes, double SharePercent);

/// <summary>
/// Both time bounds are nullable, so either end of the range may be left open.
/// </summary>
public sealed record GraphProofSpec(DateTime? FromUtc, DateTime? ToUtc, IReadOnlyList<string> HighlightActivities, string? ColorBy);

public sealed record ProofValueImpact(double ImpactHours, int ImpactedCases, string CostModel);

public sealed record ProofChartPoint(string Label, double Value);

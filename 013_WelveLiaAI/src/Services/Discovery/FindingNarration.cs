namespace WelveLia.AI.Services.Discovery;

using WelveLia.AI.Models.Graph;
using System.Collections.Generic;

/// <summary>
/// Human-facing copy and optional field values for a discovery finding.
/// </summary>
public sealed record FindingNarration(
    string FindingKey,
    string Category,
    string Severity,
    string Title,
    string Description,
    string? Recommendations = null,
    string? RelatedEntityId = null,
    string? EvidenceJson = null,
    double? Confidence = null);

/// <summary>Result of upserting findings into insight rows.</summary>
public sealed record FindingUpsertResult(
    IReadOnlyList<PigInsight> Findings,
    int Added,
    int Updated,
    int Resolved);

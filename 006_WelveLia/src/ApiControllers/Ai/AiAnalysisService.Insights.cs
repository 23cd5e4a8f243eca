/*
 * Defines two immutable records for AI analysis insights: one for an insight's current state and
 * one for its snapshot on a single discovery run, both holding the same category, severity, title,
 * description, recommendations and evidence fields.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.ApiControllers.Ai;

/// <summary>
/// Current state of one insight. It is linked to a business process, a process map and a discovery
/// context, and it adds status, occurrence count, last-seen time and dismissal state.
/// </summary>
public sealed record BusinessProcessInsightDto(
    Guid Id,
    Guid BusinessProcessId,
    Guid ProcessMapId,
    Guid DiscoveryContextId,
    string Category,
    string Surface,
    string Severity,
    string Title,
    string Description,
    IReadOnlyList<string> Recommendations,
    DateTime CreatedAt,
    bool IsDismissed,
    string? RelatedEntityId,
    double? Confidence,
    string Source,
    InsightEvidenceDto Evidence,
    string Status,
    int OccurrenceCount,
    DateTime LastSeenAt);

/// <summary>
/// Immutable snapshot of one insight's evaluation on one discovery run.
/// </summary>
public sealed record InsightSnapshotDto(
    DateTime RunAt,
    Guid DiscoveryContextId,
    string StatusAtRun,
    int OccurrenceCountAtRun,
    string Category,
    string Severity,
    string Title,
    string Description,
    IReadOnlyList<string> Recommendations,
    InsightEvidenceDto Evidence);

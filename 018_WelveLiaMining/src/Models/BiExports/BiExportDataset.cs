/*
 * Immutable records for a BI export: event rows with case, status, time span and attribute
 * strings, plus separate case, status, transition, throughput and timeline metric lists.
 */
namespace WelveLia.Mining.Models.BiExports;

public sealed record BiExportDataset(
    IReadOnlyList<BiExportEventRow> Events,
    IReadOnlyList<string> AttributeOrder,
    IReadOnlyList<BiExportCaseMetric> CaseMetrics,
    IReadOnlyList<BiExportStatusMetric> StatusMetrics,
    IReadOnlyList<BiExportTransitionMetric> TransitionMetrics,
    IReadOnlyList<BiExportThroughput> Throughputs,
    IReadOnlyList<BiExportTimeline> Timelines);

/// <summary>
/// One event row, where ChildStatusName may be null.
/// </summary>
public sealed record BiExportEventRow(
    long Id,
    string CaseId,
    string StatusName,
    string? ChildStatusName,
    DateTime DateFrom,
    DateTime DateTo,
    long Duration,
    IReadOnlyList<string> Attributes);

/*
 * Immutable records for a performance analysis result: per-activity timings, case duration
 * statistics and a throughput series at one period granularity.
 */
namespace WelveLia.Mining.Models;

public sealed record PerformanceAnalysisResult(
    IReadOnlyList<ActivityPerformance> ActivityPerformances,
    CaseDurationDistribution CaseDurations,
    IReadOnlyList<ThroughputEntry> ThroughputSeries,
    PeriodGranularity Granularity);

/// <summary>
/// Sojourn time is always present, while waiting and processing averages are nullable.
/// </summary>
public sealed record ActivityPerformance(
    string Activity,
    TimeSpan AvgSojournTime,
    TimeSpan? AvgWaitingTime,
    TimeSpan? AvgProcessingTime,
    int Count,
    int EventsWithDuration);

public sealed record CaseDurationDistribution(
    TimeSpan Min,
    TimeSpan Max,
    TimeSpan Median,
    TimeSpan Avg,
    TimeSpan P90,
    TimeSpan P95,
    TimeSpan StandardDeviation,
    int TotalCases);

/// <summary>
/// Completed cases for the period starting at PeriodStart.
/// </summary>
public sealed record ThroughputEntry(
    DateOnly PeriodStart,
    int CompletedCases);

namespace WelveLia.ApiControllers.Ai;

/// <summary>
/// Case-duration statistics across all cases in the log. All values are minutes.
/// </summary>
public sealed record CaseDurationDto(
    double MedianMinutes,
    double AvgMinutes,
    double P90Minutes,
    double P95Minutes,
    double MinMinutes,
    double MaxMinutes,
    int TotalCases);

/// <summary>
/// Per-activity sojourn / waiting / processing averages. Times are minutes per
/// activity row.
/// </summary>
public sealed record ActivityPerformanceDto(
    string Activity,
    double AvgSojournMinutes,
    double? AvgWaitingMinutes,
    double? AvgProcessingMinutes,
    int Count);

/// <summary>One row of the data-source panel — one ingestion batch.</summary>
public sealed record BusinessProcessDataSourceDto(
    Guid JobId,
    string FileName,
    string Format,
    int EventsCount,
    int CasesCount,
    DateTime UploadedAt,
    string Source,
    string Status);

/// <summary>One row of the raw event-log projection.</summary>
public sealed record EventLogRowDto(
    Guid EventId,
    DateTime Timestamp,
    string Activity,
    string SourceSystem,
    Guid? IngestionJobId,
    long? DurationSeconds,
    string? AttributionTier,
    IReadOnlyDictionary<string, string> Attributes);

/// <summary>Page payload of raw event-log rows.</summary>
public sealed record EventLogPageDto(
    IReadOnlyList<EventLogRowDto> Rows,
    long Total,
    bool HasMore);

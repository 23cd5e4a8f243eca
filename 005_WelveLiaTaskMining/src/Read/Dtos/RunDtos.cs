namespace WelveLia.TaskMining.Read.Dtos;

/// <summary>
/// Active-model health summary.
/// </summary>
public record ModelHealthDto(
    int RunId,
    string Status,
    DateOnly? PeriodFrom,
    DateOnly? PeriodTo,
    DateTime CreatedAt,
    DateTime? StartedAt,
    DateTime? FinishedAt,
    string? ModelVersion,
    string? ErrorCode,
    ProcessedCountsDto? Counts,
    ProcessingParametersDto? EffectiveParams,
    ProcessingParametersDto? DefaultParams,
    string? Origin,
    DateTime? TrainStartedAt,
    DateTime? TrainFinishedAt,
    string? ApplyErrorCode = null);

/// <summary>
/// One row of the run history.
/// </summary>
public record RunHistoryItemDto(
    int RunId,
    DateTime CreatedAt,
    string Status,
    string? Origin,
    ProcessingParametersDto? EffectiveParams,
    int Operations,
    int Clusters,
    bool HasError);

/// <summary>
/// A run's error envelope.
/// </summary>
public record RunErrorDto(
    int RunId,
    string Status,
    DateOnly? PeriodFrom,
    DateOnly? PeriodTo,
    DateTime CreatedAt,
    DateTime? FinishedAt,
    string? ErrorCode);

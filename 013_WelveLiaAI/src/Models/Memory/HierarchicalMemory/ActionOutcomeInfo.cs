namespace WelveLia.AI.Models.Memory.HierarchicalMemory;

/// <summary>
/// Информация о результате рекомендации.
/// </summary>
public sealed record ActionOutcomeInfo(
    Guid Id,
    string Recommendation,
    string RecommendationType,
    string Status,
    double? MetricBefore,
    double? MetricAfter,
    string MetricName,
    decimal? AiEstimatedRoi,
    decimal? UserConfirmedRoi,
    DateTime CreatedAt,
    DateTime? CompletedAt
);

namespace WelveLia.AI.Services.Metrics;

/// <summary>
/// Сравниваемая когорта (mockup <c>.compare-seg</c>): подпись, свой интервал времени и
/// дополнительные фильтры, с которыми метрика сравнивается с основной выборкой.
/// </summary>
public sealed record ComparisonCohort(
    string Label,
    DateTime FromUtc,
    DateTime ToUtc,
    IReadOnlyList<MetricFilter> ExtraFilters);

using WelveLia.Mining.Models.BiExports;

namespace WelveLia.Mining.Algorithms.BiExports;

/// <summary>
/// Результат расчёта путей кейсов для BI-аналитики.
/// </summary>
/// <param name="CaseMetrics">
/// Построенные метрики кейсов
/// </param>
/// <param name="Timelines">
/// Построенные таймлайны
/// </param>
internal sealed record BiExportPaths(
    IReadOnlyList<BiExportCaseMetric> CaseMetrics,
    IReadOnlyList<BiExportTimeline> Timelines);

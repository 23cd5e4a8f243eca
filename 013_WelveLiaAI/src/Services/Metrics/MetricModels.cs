using WelveLia.AI.Models.Graph;

namespace WelveLia.AI.Services.Metrics;

/// <summary>
/// DTOs графа метрик v1. Трёхуровневый вход: линза —
/// объект воронки из Domain (именно ObjectType в детерминированном data-API),
/// QMG-процесс — тот же контекст (matching по PM-идентичности набора объектов),
/// Mining-шаблон — только обёртка запроса внутри контекста.
/// </summary>
public sealed record MetricRow(
    string DimensionKey,
    double Value,
    double? SampleSize = null);

public sealed record MetricProvenance(
    MetricQuerySpec Spec,
    string Engine,
    DateTime ComputedAtUtc,
    int RowCount)
{
    /// <summary>
    /// Init-only and outside the positional list, so it stays at its default unless set by an
    /// object initializer or `with`. Record equality still compares it.
    /// </summary>
    public GraphScope Scope { get; init; }
}

public sealed record MetricResult(
    IReadOnlyList<MetricRow> Rows,
    MetricProvenance Provenance);

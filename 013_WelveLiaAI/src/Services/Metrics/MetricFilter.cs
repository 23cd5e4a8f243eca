namespace WelveLia.AI.Services.Metrics;

/// <summary>
/// One whitelisted-field filter.
/// </summary>
public sealed record MetricFilter(MetricFilterField Field, IReadOnlyList<string> Values);

using WelveLia.AI.Services.Metrics;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>
/// A renderable chart embedded in an insight's proof: a titled series of points.
/// </summary>
public sealed record ProofChart(
    string Title,
    string Kind,
    string ValueLabel,
    IReadOnlyList<ProofChartPoint> Points,
    MetricProvenance? Provenance = null);

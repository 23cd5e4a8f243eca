/*
 * Bundles fitness, precision, deviation count and conformance status into one value.
 */
using WelveLia.AI.Models.Comparison;

namespace WelveLia.AI.Services.Comparison.Monitoring;

public sealed record ConformanceMetrics(
    double Fitness,
    double Precision,
    int DeviationCount,
    ConformanceStatus Status);

/*
 * Numeric measure for an insight: required current value, optional threshold and trend.
 */
namespace WelveLia.Application.DTOs.Intelligence;

public sealed record InsightMetric
{
    public required string Label { get; init; }
    public required double Current { get; init; }
    public double? Threshold { get; init; }
    public string? Trend { get; init; }
}

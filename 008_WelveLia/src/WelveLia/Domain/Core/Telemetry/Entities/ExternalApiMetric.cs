/*
 * Immutable per-endpoint totals of requests and errors between a lower and an upper bound in
 * milliseconds.
 */
namespace WelveLia.Domain.Core.Telemetry.Entities;

public sealed class ExternalApiMetric {
    public required string Endpoint { get; init; }

    public required double LowerBoundMs { get; init; }
    public required double UpperBoundMs { get; init; }

    public long RequestsCount { get; init; }

    public long ErrorsCount { get; init; }
}

/*
 * Metrics for one year and quarter, with a start snapshot of counters fixed at creation. The end
 * time and end snapshot stay nullable and settable.
 */
namespace WelveLia.Domain.Core.Telemetry.Entities;

public sealed class MetricsQuarter {
    public required int Year { get; init; }

    public required int Quarter { get; init; }

    public required DateTimeOffset StartedAt { get; init; }

    public DateTimeOffset? EndedAt { get; set; }

    public required List<UserActionCounter> StartSnapshot { get; init; }

    public List<UserActionCounter>? EndSnapshot { get; set; }
}

/*
 * Describes one directly-follows edge between two activities with its frequency, average, median
 * and 95th-percentile durations, and cycle and conformance tags; median and P95 stay zero unless
 * set.
 */
namespace WelveLia.Mining.Models;

public sealed record DfgEdge(
    string Source,
    string Target,
    int Frequency,
    TimeSpan AvgDuration)
{
    public TimeSpan MedianDuration { get; init; } = TimeSpan.Zero;
    public TimeSpan P95Duration { get; init; } = TimeSpan.Zero;

    public CycleKind CycleKind { get; init; }
    public int? CycleId { get; init; }

    public ConformanceElementStatus Conformance { get; init; }

    public string ObjectType { get; init; }
}

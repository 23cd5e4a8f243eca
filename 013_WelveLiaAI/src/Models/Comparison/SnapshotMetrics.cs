namespace WelveLia.AI.Models.Comparison;

/// <summary>Summary counters for a log-derived snapshot, per data-model.md.</summary>
public sealed record SnapshotMetrics(int NodeCount, int EdgeCount, int TotalEventFrequency, double AvgActivityDurationMinutes);

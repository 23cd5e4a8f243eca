namespace WelveLia.AI.Models.Comparison;

/// <summary>Summary counters for a log-derived snapshot.</summary>
public sealed record SnapshotMetrics(int NodeCount, int EdgeCount, int TotalEventFrequency, double AvgActivityDurationMinutes);

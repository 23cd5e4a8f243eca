namespace WelveLia.TaskMining.Engine.Apply;

/// <summary>
/// One day summary row: per operation, its support, total duration, repetition total and occurrence
/// count.
/// </summary>
public sealed record OperationDayRow(int OperationLocalId, int Support, double TotalDurationSeconds, int RepetitionTotal, int OccurrenceCount);

namespace WelveLia.TaskMining.Engine.Naming;

/// <summary>What the operation naming produced: operations named, distinct titles, failed batches, operations left unnamed and the failure reasons.</summary>
public sealed record OperationNamingSummary(
    int NamedOperationCount,
    int NamedPatternCount,
    int FailedBatchCount,
    int SkippedOperationCount,
    IReadOnlyList<string> FailureReasons);

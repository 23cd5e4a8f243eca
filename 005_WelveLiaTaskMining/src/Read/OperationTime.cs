/*
 * Immutable value pairing an operation id with a duration in seconds.
 */
namespace WelveLia.TaskMining.Read;

public readonly record struct OperationTime(int OperationId, double DurationS);

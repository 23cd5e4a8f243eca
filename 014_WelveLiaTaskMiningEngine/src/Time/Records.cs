using WelveLia.TaskMining.Engine.Operations;

namespace WelveLia.TaskMining.Engine.Time;

/// <summary>Average and total observed duration of one task.</summary>
public sealed record OperationTime(double Average, double Total, int Count);

/// <summary>One trace's routine and active work time and the date it began.</summary>
public sealed record TraceTime(
    long TraceId,
    double RoutineSeconds,
    double ActiveSeconds,
    double FirstEpoch,
    double LastEpoch,
    string Date);

/// <summary>
/// One observed occurrence of a task.
/// </summary>
public sealed record OperationOccurrence(
    int OperationId,
    double StartEpoch,
    double EndEpoch,
    double DurationSeconds,
    string Application,
    string Target);

/// <summary>The windows of one task, grouped by trace.</summary>
public sealed record OperationWindows(
    int OperationId,
    IReadOnlyList<(long TraceId, IReadOnlyList<EventWindow> Windows)> WindowsByTrace);

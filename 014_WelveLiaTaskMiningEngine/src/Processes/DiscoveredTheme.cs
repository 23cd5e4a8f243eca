namespace WelveLia.TaskMining.Engine.Processes;

/// <summary>
/// A recurring working context: a group of Processes whose Core operations often occur
/// close together in time, whether or not they occur in one fixed order. This is the
/// day/session-level companion to a Process: useful when several Processes are not one
/// workflow, but still form a recognizable work context.
/// </summary>
public sealed record DiscoveredTheme(
    int LocalId,
    IReadOnlyList<int> MemberLocalIds,
    IReadOnlyList<int> ProcessLocalIds,
    IReadOnlyList<string> TopOperations,
    int Support,
    int DistinctDays,
    double Coherence,
    string? ObjectType,
    double TotalDurationSeconds,
    IReadOnlyList<(int OperationId, double Seconds)> SecondsByOperation,
    IReadOnlyList<ProcessOccurrence> Occurrences);

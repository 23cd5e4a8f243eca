namespace WelveLia.TaskMining.Engine.Processes;

/// <summary>
/// A recurring process found in the activity log. A process is a <b>Core</b> (a set of
/// operations that occur together) plus a <b>Flow</b> (the order the Core recurs in).
/// <c>Support</c> counts how many Work Traces the Core occurs in; <c>Coherence</c> is the
/// co-occurrence measure of the Core; <c>CoreSize</c> is the number of operations in it.
/// </summary>
public sealed record DiscoveredProcess(
    int LocalId,
    int? ThemeLocalId,
    IReadOnlyList<string> Core,
    IReadOnlyList<int> CoreLocalIds,
    IReadOnlyList<int> MemberLocalIds,
    IReadOnlyList<string> Flow,
    int CoreSize,
    int Support,
    double Coherence,
    double AverageLength,
    string? ObjectType,
    IReadOnlyDictionary<string, int> OperationNameCounts,
    double TotalDurationSeconds,
    IReadOnlyList<(int OperationId, double Seconds)> SecondsByOperation,
    IReadOnlyList<long> TraceIds,
    IReadOnlyList<ProcessOccurrence> Occurrences,
    IReadOnlyList<IReadOnlyList<string>> Examples,
    IReadOnlyList<(IReadOnlyList<string> Operations, int Count)> VariantSequences);

namespace WelveLia.TaskMining.Read;

/// <summary>
/// Resolved set of recorded traces in scope for an aggregation query, plus the
/// recorder of each trace and the distinct recorders.
/// </summary>
public sealed record TraceScope(
    IReadOnlyList<string> TraceIds,
    IReadOnlyDictionary<string, int> RecorderByTrace,
    IReadOnlyDictionary<int, RecorderInfo> Recorders,
    int WorkingDays)
{
    /// <summary>
    /// Shared instance for no traces in scope: empty lists and maps, and zero working days.
    /// </summary>
    public static TraceScope Empty { get; } = new([], new Dictionary<string, int>(), new Dictionary<int, RecorderInfo>(), 0);
}

public sealed record RecorderInfo(string Name, string Department);

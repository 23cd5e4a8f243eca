namespace WelveLia.TaskMining.Engine.Apply;

/// <summary>One <c>Trace_Operations</c> row: a session op with its trace window and target.</summary>
public sealed record TraceOperationRow(
    long TraceId,
    int OccurrenceIndex,
    int OperationLocalId,
    double StartEpoch,
    double EndEpoch,
    double DurationSeconds,
    string Application,
    string Target);

/// <summary>One <c>Trace_Times</c> row: the per-trace summary.</summary>
public sealed record TraceTimeRow(
    long TraceId,
    double RoutineSeconds,
    double ActiveSeconds,
    string TraceDate,
    double? FirstEpoch,
    double? LastEpoch);

/// <summary>One <c>Episode_Occurrences</c> row: a known fragment found in this snapshot's log.</summary>
public sealed record EpisodeOccurrenceRow(int ProcessLocalId, long TraceId, double StartEpoch, double EndEpoch);

/// <summary>One <c>Letter_Days</c> row: a work-letter (embedding cluster) active this day.</summary>
public sealed record LetterDayRow(int ClusterId, int Support);

/// <summary>
/// The legacy rows this pass produces for the reporting store.
/// </summary>
public sealed record AppliedDay(
    IReadOnlyList<OperationDayRow> OperationDays,
    IReadOnlyList<TraceOperationRow> TraceOperations,
    IReadOnlyList<TraceTimeRow> TraceTimes,
    IReadOnlyList<EpisodeOccurrenceRow> EpisodeOccurrences,
    IReadOnlyList<LetterDayRow> LetterDays,
    IReadOnlyDictionary<string, int> NewCacheEntries,
    int EmbeddedCount)
{
    /// <summary>
    /// The same instance is returned on every read, so all callers share one dictionary. Record
    /// equality compares the lists and dictionary by reference, so a day built separately with its
    /// own empty dictionary never equals Empty; check the counts instead. The dictionary uses
    /// ordinal comparison, so keys differing only in case stay distinct.
    /// </summary>
    public static AppliedDay Empty { get; } = new(
        Array.Empty<OperationDayRow>(),
        Array.Empty<TraceOperationRow>(),
        Array.Empty<TraceTimeRow>(),
        Array.Empty<EpisodeOccurrenceRow>(),
        Array.Empty<LetterDayRow>(),
        new Dictionary<string, int>(StringComparer.Ordinal),
        0);
}

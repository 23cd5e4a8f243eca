namespace WelveLia.Mining.Models;

/// <summary>
/// Heuristic completeness classification for a single case.
/// <para>Holds the case's completeness kind together with the start and end confidence
/// values and the first and last activities observed in the trace.</para>
/// </summary>
public sealed record CaseCompleteness(
    string CaseId,
    TraceCompletenessKind Kind,
    double StartConfidence,
    double EndConfidence,
    string? FirstActivity,
    string? LastActivity);

/// <summary>
/// Members are plain sequential values, not flags. BothEnds is its own member, so code that tests
/// for LeftTruncated or RightCensored must check BothEnds as well.
/// </summary>
public enum TraceCompletenessKind
{
    /// <summary>Case has both a plausible start and end within the log.</summary>
    Complete,
    /// <summary>Left-truncated: the case's first events fall after the start of the data period.</summary>
    LeftTruncated,
    /// <summary>Right-censored: the case's last events fall before the end of the data period.</summary>
    RightCensored,
    /// <summary>Both left-truncated and right-censored.</summary>
    BothEnds,
}

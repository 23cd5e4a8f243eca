namespace WelveLia.Mining.Models;

/// <summary>
/// Event: activity, timestamp, performer key, and whether the performer was resolved.
/// </summary>
public sealed record PerformerStep(
    string CaseId,
    DateTime Timestamp,
    string Activity,
    string PerformerKey,
    bool IsResolved,
    string SourceSystem);

namespace WelveLia.AI.Models.Intelligence;

/// <summary>
/// Pure data: one animated transition in a replay.
/// </summary>
public sealed record ReplayTickPayload(
    string Source,
    string Target,
    long TimestampMs,
    int Weight,
    double DurationMs = 0,
    string CaseId = "");

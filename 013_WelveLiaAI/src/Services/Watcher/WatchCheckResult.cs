namespace WelveLia.AI.Services.Watcher;

/// <summary>
/// One check of a watched task: its status, a summary for the resumed agent (or the progress text
/// while in progress), diagnostics when it failed, and values the agent resumes with.
/// </summary>
public sealed record WatchCheckResult(
    WatchStatus Status,
    string? Summary = null,
    string? Diagnostics = null,
    IReadOnlyDictionary<string, object?>? ResultContext = null);

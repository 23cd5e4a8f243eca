namespace WelveLia.ApiControllers.Ai;


/// <summary>
/// Compact view of a <see cref="ProfileRun"/> for AI agent
/// consumption. Milestones are typed as a string → date dictionary.
/// </summary>
public sealed record BusinessProcessRunSummaryDto(
    Guid Id,
    Guid BusinessProcessId,
    string Status,
    DateTime StartedAt,
    DateTime? CompletedAt,
    long? DurationMs,
    string TriggerSource,
    Guid? TriggeredByUserId,
    string? ProcessName,
    string? DataSourceType,
    string? Error,
    IReadOnlyDictionary<string, DateTime> Milestones);

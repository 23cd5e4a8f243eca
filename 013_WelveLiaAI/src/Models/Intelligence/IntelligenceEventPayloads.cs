namespace WelveLia.AI.Models.Intelligence;

/// <summary>
/// Structured payloads for the <c>biz-proc:*</c> and <c>comparison:*</c>
/// event channels. Owned by the agent that emits the event; downstream
/// agents subscribe and decode into these shapes.
/// </summary>

public sealed record BusinessProcessRunStartedPayload(
    Guid DiscoveryContextId,
    Guid BusinessProcessId,
    Guid? TriggeredByUserId,
    string TriggerSource,
    DateTime StartedAt);

/// <summary>
/// CompletedAt, DurationMs and Error are nullable, so listeners must handle completions that omit
/// them; Status is free text.
/// </summary>
public sealed record BusinessProcessRunCompletedPayload(
    Guid DiscoveryContextId,
    Guid BusinessProcessId,
    string Status,
    DateTime? CompletedAt,
    long? DurationMs,
    string? Error);

public sealed record BusinessProcessRunMilestonePayload(
    Guid DiscoveryContextId,
    Guid BusinessProcessId,
    string Milestone,
    DateTime ReachedAt);

/// <summary>
/// Severity is a plain string, so listeners match its text rather than an enum.
/// </summary>
public sealed record ComparisonAlertRaisedPayload(
    Guid AlertId,
    Guid RuleId,
    Guid BusinessProcessId,
    string Severity,
    string Title,
    DateTime TriggeredAt);

namespace WelveLia.AI.Persistence.Entities;

/// Outcome of a transition guard check (ComparisonRule.TryChangeStatus).
public readonly record struct StatusTransitionResult(bool Success, string? Error);

/// A regression rule.
public class ComparisonRule
{
    public Guid Id { get; set; }
    public Guid BusinessProcessId { get; set; }
    public Guid OwnerUserId { get; set; }

    /// AI rule for an alert — required, display-only (1..30 characters).
    public string Name { get; set; } = string.Empty;
    /// Created by user (default) or agent. Keeps the source honest; bulk user-only operations act on source != "Agent".
    /// Exactly one of ComparisonSource: "User" | "Agent".
    public string Source { get; set; } = "User";
    public string? Description { get; set; }
    public string Status { get; set; } = "Active";

    // --- schedule ---
    public string Trigger { get; set; } = "OnRun";
    /// Schedule: ISO-8601-duration tumbling window, e.g. "7D". Only for Trigger = Schedule.
    public string? ScheduleInterval { get; set; }

    // --- baseline (three alternative modes, CHECK-constrained in migration v1_3) ---
    public string BaselineMode { get; set; } = "Rolling";     // Pinned | DataDriven | Rolling
    public Guid? PinnedBaselineSnapshotId { get; set; }                              // mode = Pinned
    /// Compare window of the two latest case snapshots (default window = experiment). Only for BaselineMode = Rolling;
    /// null — platform default (30 days).
    public int? WindowDays { get; set; }

    // --- condition and notification ---
    /// Threshold conditions — a JSON array of the engine catalog's RuleCondition.
    public string ConditionsJson { get; set; } = "[]";
    /// Non-blocking; delivery is asynchronous, best-effort, UI pulls alerts.
    public string Notify { get; set; } = "None";    // None = alert without notification
    public Guid? NotificationChannelId { get; set; }
    public string Severity { get; set; } = "Warning";
    /// Operator-origin only: where the agent posts its conversation.
    public Guid? ConversationId { get; set; }                                        // operator-origin only
    /// Suppresses alert spam — completing cases would keep violating the rule.
    public int CooldownHours { get; set; }

    // --- evaluation state (written by the evaluation run, not via PUT DTO) ---
    public Guid? LastCandidateSnapshotId { get; set; }
    public DateTime? LastEvaluatedAt { get; set; }
    public bool LastEvalTriggered { get; set; }
    public DateTime? LastAlertAt { get; set; }
    public string? LastEvalError { get; set; }
    public int TimesEvaluated { get; set; }
    public int TimesTriggered { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// Guarded status transition. Success also updates UpdatedAt; failure — rule unchanged.
    public StatusTransitionResult TryChangeStatus(string newStatus, string? expectedFrom)
    {
        // Archived is terminal. This check runs before expectedFrom, so an archived rule is
        // rejected even when the caller passes "Archived" as expectedFrom.
        if (Status == "Archived")
            return new StatusTransitionResult(false, "Архивированное правило изменить нельзя");
        // A null expectedFrom skips the source-status check, so any non-archived rule can move to
        // newStatus, including the status it already has. newStatus itself is not validated here.
        if (expectedFrom is not null && Status != expectedFrom)
            return new StatusTransitionResult(false,
                $"Правило в статусе {Status} — операция применима из статуса {expectedFrom}");
        // Status and UpdatedAt change only on success. Both failure paths return before touching
        // the rule.
        Status = newStatus;
        UpdatedAt = DateTime.UtcNow;
        return new StatusTransitionResult(true, null);
    }
}

/*
 * Immutable positional record that carries the settings of one comparison rule: trigger, baseline,
 * conditions, notification target, severity, cooldown and owner.
 */
namespace WelveLia.ApiControllers;

public sealed record ComparisonRuleInput(
    string Name,
    string? Description,
    string Trigger,
    string? ScheduleInterval,
    int? WindowDays,
    string BaselineMode,
    Guid? PinnedBaselineSnapshotId,
    string? ConditionsJson,
    string? Notify,
    Guid? NotificationChannelId,
    Guid? ConversationId,
    string Severity,
    int CooldownHours,
    Guid? OwnerUserId);

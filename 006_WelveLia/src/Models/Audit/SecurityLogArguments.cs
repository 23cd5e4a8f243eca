/*
 * Arguments for writing one security log entry, keyed by an action enum the caller chooses. Only
 * Action and ActionResult must be set.
 */
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Models.Enums;
using System;

namespace WelveLia.Models.Audit;

public readonly struct SecurityLogArguments<TAction> where TAction: struct, Enum
{
    /// <summary>
    /// A struct with property initializers needs an explicit constructor.
    /// default(SecurityLogArguments&lt;T&gt;) skips the initializers, so Subject is then
    /// default(AuditSubject), which is not necessarily CurrentUser.
    /// </summary>
    public SecurityLogArguments() { }

    public required TAction Action { get; init; }

    public required AuditOperationResult ActionResult { get; init; }

    public AuditSubject Subject { get; init; } = AuditSubject.CurrentUser;

    public string? ActorUserId { get; init; } = null;

    public string? Message { get; init; } = null;

    public string? Resource { get; init; } = null;

    public string? ResourceId { get; init; } = null;

    public object? CurrentValue { get; init; } = null;

    public object? PreviousValue { get; init; } = null;

    public object? Payload { get; init; } = null;
}

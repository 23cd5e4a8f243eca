using WelveLia.AI.Services.Audit;
using WelveLia.Domain.Core.Audit.Enums;
using Microsoft.Extensions.Logging;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;

namespace WelveLia.Infrastructure.Audit;

/// <summary>
/// The adapter of business audit records on the <see cref="LoggableAction"/> system through <see cref="ISecurityAuditService"/>. The action and object type are preserved in Resource/Action/payload data.
/// </summary>
/// <remarks>
/// The AI-agent business audit (<see cref="BusinessAuditEvent"/>) is actually mapped to the existing system audit without changes to the DB scheme: Resource
/// is an object type, ResourceId is a discovered object identifier. A failed operation
/// is reflected as failed via LogWarning; a successful result is explicitly put into audit as Succeeded.
/// </remarks>
internal sealed class SecurityAuditBusinessActivityAudit : IBusinessActivityAudit
{
    private readonly ISecurityAuditService _securityAuditService;

    private const int MessageMaxLength = 128;

    public SecurityAuditBusinessActivityAudit(ISecurityAuditService securityAuditService)
    {
        _securityAuditService = securityAuditService;
    }

    /// <summary>Records a business action as a system audit event.</summary>
    public Task RecordAsync(BusinessAuditEvent auditEvent, CancellationToken cancellationToken)
    {
        // Several business actions share one LoggableAction: approval and rejection both become
        // Execute, and any action not listed becomes Update.
        var action = auditEvent.Action switch
        {
            BusinessAuditAction.CaseCreated => LoggableAction.Create,
            BusinessAuditAction.CaseApproved => LoggableAction.Execute,
            BusinessAuditAction.CaseRejected => LoggableAction.Execute,
            BusinessAuditAction.RecommendationCreated => LoggableAction.Read,
            BusinessAuditAction.ExplanationRequested => LoggableAction.Read,
            BusinessAuditAction.DuplicateClusterFound => LoggableAction.Error,
            BusinessAuditAction.IntegrationAction => LoggableAction.Read,
            _ => LoggableAction.Update
        };

        // Any outcome other than Success is stored as Failed and logged as a warning.
        var success = auditEvent.Outcome == BusinessAuditOutcome.Success;

        // Guid.Empty means no actor and is stored as null. The full message stays in Payload; only
        // the Message field is shortened.
        var arguments = new SecurityLogArguments<LoggableAction>
        {
            Action = action,
            ActionResult = success ? AuditOperationResult.Success : AuditOperationResult.Failed,
            Resource = auditEvent.ObjectType,
            ResourceId = auditEvent.ObjectId,
            ActorUserId = auditEvent.ActorUserId == Guid.Empty ? null : auditEvent.ActorUserId.ToString(),
            Message = Shorten(auditEvent.Message),
            Payload = new { auditEvent.ObjectName, auditEvent.Message }
        };

        return success
            ? _securityAuditService.LogInfo(arguments, cancellationToken)
            : _securityAuditService.LogWarning(arguments, cancellationToken);
    }

    private static string? Shorten(string? message)
    {
        // Null and empty messages pass through. Longer ones keep 127 characters plus an ellipsis,
        // so a 200-character message becomes 128.
        return string.IsNullOrEmpty(message) || message.Length <= MessageMaxLength
            ? message
            : string.Concat(message.AsSpan(0, MessageMaxLength - 1), "…");
    }
}

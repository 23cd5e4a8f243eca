using WelveLia.AI.Services.Audit;
using Microsoft.Extensions.Logging;

namespace WelveLia.Infrastructure.Audit;

/// <summary>Failure-resistant decorator of business audit: audit event logging does not roll back the main business operation.</summary>
internal sealed class ResilientBusinessAudit : IBusinessActivityAudit
{
    private readonly IBusinessActivityAudit _inner;
    private readonly ILogger<ResilientBusinessAudit> _logger;

    public ResilientBusinessAudit(IBusinessActivityAudit inner, ILogger<ResilientBusinessAudit> logger)
    {
        _inner = inner;
        _logger = logger;
    }

    /// <summary>Records a business action with protection against primary logic errors.</summary>
    public async Task RecordAsync(BusinessAuditEvent auditEvent, CancellationToken cancellationToken)
    {
        // Every exception from the inner audit, cancellation included, is logged as a warning and
        // not rethrown, so a failed audit never fails the caller.
        try
        {
            await _inner.RecordAsync(auditEvent, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось записать бизнес-аудит {Action} объекта {ObjectType} {ObjectId}",
                auditEvent.Action, auditEvent.ObjectType, auditEvent.ObjectId);
        }
    }
}

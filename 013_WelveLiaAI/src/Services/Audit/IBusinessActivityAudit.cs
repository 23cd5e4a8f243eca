namespace WelveLia.AI.Services.Audit;

public interface IBusinessActivityAudit
{
    Task RecordAsync(BusinessAuditEvent auditEvent, CancellationToken cancellationToken);
}

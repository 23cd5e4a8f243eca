using WelveLia.Domain.Core.Audit.Enums;

namespace WelveLia.Domain.Core.Audit.Entities;

/// <summary>
/// Security-audit row of the older layout, migrated into AuditSecurityRecord.
/// </summary>
public class SecurityAuditRecord
{
    public Guid Id { get; set; }
    public SecurityLoggableAction Action { get; set; }
    public DateTime ActionTime { get; set; }
    public string? ChangedParameters { get; set; }
    public string? HostAddress { get; set; }
    public string? HostName { get; set; }
    public ImportanceLevel ImportanceLevel { get; set; }
    public string? Message { get; set; }
    public string? OperationObject { get; set; }
    public string? OperationObjectAddress { get; set; }
    public string? OperationObjectName { get; set; }
    public string? OperationResult { get; set; }
    public string? OperationSubject { get; set; }
    public string? OperationSubjectAddress { get; set; }
}

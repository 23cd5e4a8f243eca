/*
 * The outcome of an audited operation: success, failure or denial, numbered 0 to 2.
 */
namespace WelveLia.Domain.Core.Audit.Enums;

public enum AuditOperationResult
{
    Success = 0,
    Failed = 1,
    Denied = 2
}

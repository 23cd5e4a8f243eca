using WelveLia.Domain.Core.Audit.Enums;

namespace WelveLia.Domain.Core.Audit.Entities;

/// <summary>
/// One API call: the caller, the object and parameters, the outcome and how long it took.
/// </summary>
public class ApiAuditRecord
{
    public int Id { get; set; }
    public LoggableAction Action { get; set; }
    public DateTime ActionTime { get; set; }
    public string? Message { get; set; }
    public string? OperationObject { get; set; }
    public string? OperationObjectId { get; set; }
    public string? OperationObjectParams { get; set; }
    public string? OperationResult { get; set; }
    public TimeSpan ResponseTime { get; set; }
    public string? UserId { get; set; }
    public string? UserName { get; set; }
}

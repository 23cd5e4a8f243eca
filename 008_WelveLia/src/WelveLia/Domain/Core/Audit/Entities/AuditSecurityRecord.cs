using System.Net;
using System.Text.Json.Nodes;
using WelveLia.Domain.Core.Audit.Enums;

namespace WelveLia.Domain.Core.Audit.Entities;

/// <summary>
/// One security-audit event: who did what to which resource, with its outcome and the values it
/// changed.
/// </summary>
public class AuditSecurityRecord
{
    public Guid Id { get; set; }
    public string Action { get; set; }
    public string? Message { get; set; }
    public ImportanceLevel Severity { get; set; }
    public DateTimeOffset TimeStamp { get; set; }
    public AuditOperationResult ActionResult { get; set; }
    public string? Resource { get; set; }
    public string? ResourceId { get; set; }
    public string UserId { get; set; }
    public string UserName { get; set; }
    public Guid? SessionId { get; set; }
    public Guid? RequestId { get; set; }
    public IPAddress? IpAddress { get; set; }
    public string? WebClient { get; set; }
    public JsonObject? CurrentValue { get; set; }
    public JsonObject? PreviousValue { get; set; }
    public JsonObject? AdditionalPayload { get; set; }
}

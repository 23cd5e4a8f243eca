using WelveLia.Domain.Core.Audit.Enums;

namespace WelveLia.Domain.Core.Audit.Entities;

/// <summary>
/// A user action on an entity of a section.
/// </summary>
public class AuditRecord
{
    public int Id { get; set; }
    public LoggableAction Action { get; set; }
    public DateTime ActionTime { get; set; }
    public DateTime? ExitTime { get; set; }
    public string? Section { get; set; }
    public string? EntityId { get; set; }
    public string? EntityName { get; set; }
    public string? Comment { get; set; }
    public string? UserId { get; set; }
    public string? UserName { get; set; }
}

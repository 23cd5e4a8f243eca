namespace WelveLia.Domain.Core.Audit.Entities;

/// <summary>
/// A change to a user entity: what changed, on which entity, by whom and when.
/// </summary>
public class UsersAuditLog
{
    public int Id { get; set; }
    public string ActionType { get; set; }
    public string EntityId { get; set; }
    public string EntityName { get; set; }
    public string ModifiedBy { get; set; }
    public DateTime DateModified { get; set; }
    public string Changes { get; set; }
}

/*
 * Child row that attaches one permission key to an access rule, indexed by key and then by rule
 * id.
 */
namespace WelveLia.Domain.Core.Security.Entities;

[Index(nameof(PermissionKey), nameof(AccessRuleId))]
public class AccessRulePermission {
    [Key]
    public Guid Id { get; init; }
    public string? PermissionKey { get; init; }

    public Guid AccessRuleId { get; init; }
    public AccessRule AccessRule { get; init; } = null!;
}

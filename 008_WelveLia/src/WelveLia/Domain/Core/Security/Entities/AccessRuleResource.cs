/*
 * Child row granting an access rule a role on one resource, identified by its type and id. Two
 * composite indexes start with the resource id and type, and the second also includes the rule id.
 */
using WelveLia.Shared.Enums;

namespace WelveLia.Domain.Core.Security.Entities;

[Index(nameof(ResourceId), nameof(AccessRuleResourceType))]
[Index(nameof(ResourceId), nameof(AccessRuleResourceType), nameof(AccessRuleId))]
public class AccessRuleResource {
    [Key]
    public Guid Id { get; init; }
    public AccessRuleResourceType AccessRuleResourceType { get; set; }
    public string? ResourceId { get; set; }

    public required AccessRole Role { get; set; }

    [Obsolete("Use AccessRole instead")]
    public List<AllowedResourceOperationType> AllowedResourceOperations { get; set; } = new();
    public Guid AccessRuleId { get; set; }
    public AccessRule AccessRule { get; set; }

    
}

/*
 * Switchable access rule that groups permission keys, per-resource role grants and user policy
 * filters. Its id is generated on construction and can only be set privately. Modification time
 * and author stay null until set.
 */
using WelveLia.Domain.Core.Licensing.Interface;
using WelveLia.Shared.Models;

namespace WelveLia.Domain.Core.Security.Entities;

public class AccessRule : IHasPolicyFilters, ISwitchable {
    [Key]
    public Guid Id { get; private set; } = Guid.NewGuid();
    public string Name { get; set; }
    public string? Description { get; set; }
    public List<AccessRulePermission> Permissions { get; set; } = [];
    public List<AccessRuleResource> ResourceAccesses { get; set; } = [];
    public List<PolicyFilter> UserFilters { get; set; } = [];
    public SecurityRuleType AccessRuleType { get; init; }
    public bool Enable { get; set; }
    public DateTime DateCreated { get; init; }
    public DateTime? DateModified { get; set; }
    public string? ModifiedBy { get; set; }
}

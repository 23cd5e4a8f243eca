using System;

namespace WelveLia.Shared.Enums;

/// <summary>The highest access role that a rule or share may grant on each resource type.</summary>
public static class AccessRoleConstants
{
    // Every resource type takes the whole role ladder; a value outside the enum takes none.
    public static AccessRole GetMaxAccessRole(AccessRuleResourceType resourceType)
        => Enum.IsDefined(resourceType) ? AccessRole.FullAccess : 0;

    public static bool IsAllowedRole(AccessRole role, AccessRuleResourceType resourceType)
        => Enum.IsDefined(role) && GetMaxAccessRole(resourceType).HasFlag(role);
}

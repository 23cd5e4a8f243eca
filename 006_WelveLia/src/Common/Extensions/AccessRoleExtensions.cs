using WelveLia.Helpers;
using WelveLia.Shared.Enums;

namespace WelveLia.Common.Extensions;

public static class AccessRoleExtensions
{
    public static string[] ToStringModifiers(this AccessRole role)
    {
        // HasFlag with a combined value needs both bits set. Update is tested before Share, so a
        // role with View, Update and Share yields only View and Update.
        if (role.HasFlag(AccessRole.View | AccessRole.Update))
        {
            return [AccessRole.View.GetEnumDescriptionOrName(),
                AccessRole.Update.GetEnumDescriptionOrName()];
        }
        
        if (role.HasFlag(AccessRole.View | AccessRole.Share))
        {
            return [AccessRole.View.GetEnumDescriptionOrName(),
                AccessRole.Share.GetEnumDescriptionOrName()];
        }
        
        // Without View, no modifiers are returned, even if Update or Share are set.
        if (role.HasFlag(AccessRole.View))
        {
            return [AccessRole.View.GetEnumDescriptionOrName()];
        }
        
        return [];
    }
}

/*
 * Turns an AccessRole flag combination into display strings, one per flag, for a fixed set of
 * modifier combinations.
 */
using WelveLia.Helpers;
using WelveLia.Shared.Enums;

namespace WelveLia.Common.Extensions;

public static class AccessRoleExtensions
{
    public static string[] ToStringModifiers(this AccessRole role)
    {
        // HasFlag on a combined value needs both flags set, and this pair is tested first, so
        // Reader|Editor|Share yields only Reader and Editor.
        if (role.HasFlag(AccessRole.Reader | AccessRole.Editor))
        {
            return [AccessRole.Reader.GetEnumDescriptionOrName(),
                AccessRole.Editor.GetEnumDescriptionOrName()];
        }
        
        if (role.HasFlag(AccessRole.Reader | AccessRole.Share))
        {
            return [AccessRole.Reader.GetEnumDescriptionOrName(),
                AccessRole.Share.GetEnumDescriptionOrName()];
        }
        
        if (role.HasFlag(AccessRole.Reader))
        {
            return [AccessRole.Reader.GetEnumDescriptionOrName()];
        }
        
        // A role without Reader, for example Editor alone, ends up here and gets an empty array.
        return [];
    }
}

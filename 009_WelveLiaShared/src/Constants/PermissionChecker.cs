using System.Reflection;

namespace WelveLia.Shared.Constants;

/// <summary>
/// Tells whether a permission is one of the keys declared in AccessRulesConstants.PermissionsKeys.
/// </summary>
public static class PermissionChecker
{
    private static readonly HashSet<string> Keys = typeof(AccessRulesConstants.PermissionsKeys)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(f => f.FieldType == typeof(CreatePermission))
        .Select(f => PermissionKeysHelper.GenerateKey((CreatePermission)f.GetValue(null)!))
        .ToHashSet();

    public static bool DoesPermissionExistInKeys(CreatePermission permission) =>
        Keys.Contains(PermissionKeysHelper.GenerateKey(permission));
}

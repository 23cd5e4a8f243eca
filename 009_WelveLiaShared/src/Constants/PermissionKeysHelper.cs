/*
 * Builds permission keys of the form permission.module[.submodule].function.operation and parses
 * them back into CreatePermission, with GetKey and the first GetPermissionObject wrapping the
 * record constructor.
 */
namespace WelveLia.Shared.Constants;

public static class PermissionKeysHelper
{
    public static string GenerateKey(CreatePermission options)
    {
        // A null or empty submodule is left out, so ("crm", null, "view", "read") gives
        // permission.crm.view.read, while submodule "deals" gives permission.crm.deals.view.read.
        var submodule = string.IsNullOrEmpty(options.Submodule) ? "" : "." + options.Submodule;

        return $"permission.{options.Module}{submodule}.{options.Function}.{options.Operation}";
    }

    public static string GetKey(string module, string functionName, string operation, string submodule = null)
    {
        var options = new CreatePermission(module, submodule, functionName, operation);
        var key = GenerateKey(options);

        return key;
    }

    public static CreatePermission GetPermissionObject(string module, string functionName, string operation, string submodule = null)
    {
        var options = new CreatePermission(module, submodule, functionName, operation);
        return options;
    }

    public static CreatePermission GetPermissionObject(this string permissionKey)
    {
        var keys = permissionKey.Split('.');

        // Splitting on dots yields four or five parts only for a well-formed key; a part that
        // itself contains a dot shifts the count or the field mapping.
        if (keys.Length < 4 || keys.Length > 5)
        {
            throw new ArgumentException($"Permission key {permissionKey} is invalid.");
        }

        if (keys[0] != "permission")
        {
            throw new ArgumentException($"Permission key {permissionKey} is invalid.");
        }
        if (keys.Length == 4)
        {
            return new CreatePermission(keys[1], null, keys[2], keys[3]);
        }

        if (keys.Length == 5)
        {
            return new CreatePermission(keys[1], keys[2], keys[3], keys[4]);
        }

        return new CreatePermission("","","","");
    }
}

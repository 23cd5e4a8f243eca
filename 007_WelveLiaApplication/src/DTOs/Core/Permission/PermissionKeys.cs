/*
 * Holds a user's permission strings in a set. Each check builds a dotted key from module, optional
 * submodule, function and operation, then tests membership. The set uses default string equality,
 * so matching is exact and case-sensitive, and duplicate inputs collapse.
 */
using System.Collections;

namespace WelveLia.Application.DTOs.Core.Permission;
public class PermissionKeys : IEnumerable<string>
{
    private readonly HashSet<string> _permissions;

    private PermissionKeys(IEnumerable<string> permissions)
    {
        _permissions = new HashSet<string>(permissions);
    }

    public static PermissionKeys CreateEmpty()
    {
        return new PermissionKeys(Array.Empty<string>());
    }

    public static PermissionKeys Create(IEnumerable<string> permissions)
    {
        return new PermissionKeys(permissions);
    }

    public IEnumerator<string> GetEnumerator()
    {
        return _permissions.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    private static string GenerateKey(PermissionCheckOptions options)
    {
        // Module "process", submodule "steps", function "module", operation "view" gives
        // "permission.process.steps.module.view"; a null or empty submodule drops that segment,
        // giving "permission.process.module.view".
        var submodule = string.IsNullOrEmpty(options.Submodule) ? "" : "." + options.Submodule;
        return $"permission.{options.Module}{submodule}.{options.Function}.{options.Operation}";
    }

    private bool HasPermission(PermissionCheckOptions options)
    {
        var key = GenerateKey(options);
        return _permissions.Contains(key);
    }

    public bool CanRead(string module, string? function = null, string? submodule = null)
    {
        // Without a function, read and edit checks use the "module" function; create and execute
        // need one.
        return HasPermission(new PermissionCheckOptions(module, submodule, function ?? "module", "view"));
    }

    public bool CanCreate(string module, string function, string? submodule = null)
    {
        return HasPermission(new PermissionCheckOptions(module, submodule, function, "create"));
    }
    public bool CanEdit(string module, string? function = null, string? submodule = null)
    {
        return HasPermission(new PermissionCheckOptions(module, submodule, function ?? "module", "edit"));
    }
    public bool CanExecute(string module, string function, string? submodule = null)
    {
        return HasPermission(new PermissionCheckOptions(module, submodule, function, "execute"));
    }
}

public record PermissionCheckOptions(
    string Module,
    string? Submodule,
    string Function,
    string Operation); 

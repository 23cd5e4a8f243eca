/*
 * Pairs a permission key string with a module name.
 */
namespace WelveLia.Shared.Constants;

#nullable disable
public record PermissionWithModule(string PermissionKey, string Module);

/*
 * Holds the module, optional submodule, function and operation parts of a permission key.
 */
namespace WelveLia.Shared.Constants;

public record CreatePermission(string Module, string Submodule, string Function, string Operation);

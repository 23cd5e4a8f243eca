using WelveLia.Shared.Enums;

namespace WelveLia.Application.Interfaces.Core.Security;

/// <summary>
/// Lookups fall back instead of failing: names return the input key, and order returns
/// int.MaxValue. In an ascending sort this puts unknown modules after every known one.
/// </summary>
public interface IAccessRuleNamingService
{
    /// <summary>
    /// Gets the module name by permission key using reflection for efficient lookup
    /// </summary>
    /// <param name="permissionKey">The permission key to search for</param>
    /// <returns>The module name if found, otherwise returns the permission key</returns>
    string GetPermissionModuleNameByPermissionKey(string permissionKey);
    
    /// <summary>
    /// Gets the permission key display name by permission key using reflection for efficient lookup
    /// </summary>
    /// <param name="permissionKey">The permission key to search for</param>
    /// <returns>The display name if found, otherwise returns the permission key</returns>
    string GetPermissionKeyDisplayNameByPermissionKey(string permissionKey);
   
    /// <summary>
    /// Gets the display name for a unit using reflection for efficient lookup
    /// </summary>
    /// <param name="unit">The unit class name to search for</param>
    /// <returns>The display name if found, otherwise returns the unit</returns>
    string GetUnitDisplayName(string unit);
    
    /// <summary>
    /// Gets all modules with their display names
    /// </summary>
    /// <returns>Dictionary mapping module names to display names</returns>
    Dictionary<string, string> GetAllModules();
    
    /// <summary>
    /// Gets all permission keys with their display names
    /// </summary>
    /// <returns>Dictionary mapping permission keys to display names</returns>
    Dictionary<string, string> GetAllPermissionKeys();
    
    /// <summary>
    /// Gets the display order for a module using reflection for efficient lookup
    /// </summary>
    /// <param name="module">The module name to search for</param>
    /// <returns>The display order if found, otherwise returns int.MaxValue</returns>
    int GetModuleDisplayOrder(string module);

    /// <summary>
    /// Retrieves all resource types with the name of the module from ResourceType enum
    /// </summary>
    /// <returns>Dictionary mapping | resource type | module display name</returns>
    Dictionary<AccessRuleResourceType, string> GetAllResourceTypesWithParentModuleNames();

}

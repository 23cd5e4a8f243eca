using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Application.DTOs.Core.Permission;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Shared.Enums;

namespace WelveLia.Application.Interfaces.Core.Security;

/// <summary>
/// Checks based on a UserDto; IResourceAccessesService has parallel methods that take a string user
/// id.
/// </summary>
public interface IAccessEvaluationService
{
    /// <summary>
    /// Method to retrieve the permissions of a user group
    /// </summary>
    Task<PermissionKeys> GetPermissions(UserDto user, Func<string, bool> permissionFilter = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Method to determine if an action is permitted
    /// </summary>
    Task<bool> IsAllowedAction(UserDto user, string permissionKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Method to retrieve modifiers(restrictions) stack for map-related entities(Map, Documents, DataObjects)
    /// </summary>
    Task<string> GetResourceAccessModifiers<T>(UserDto user, AccessRuleResourceType resourceType, T resourceId,
        bool isReadOnly, CancellationToken cancellationToken);

    /// <summary>
    /// Returns one bool for the whole id set; T is the type of the resource ids.
    /// </summary>
    Task<bool> CanHaveAccessAsync<T>(UserDto userDto,
        AccessRuleResourceType resourceType,
        AccessRole role,
        IEnumerable<T> resourceIds,
        CancellationToken cancellationToken);

    /// <summary>
    /// Gets the highest priority role for each accessible resource using policy filter rules.
    /// Returns a dictionary mapping resource ID to the highest priority role (Default, Read, Edit).
    /// If no rule exists for a resource, it won't be included in the result.
    /// </summary>
    /// <param name="user">The user to check access for</param>
    /// <param name="resourceType">The type of resource</param>
    /// <param name="resourceIds">Collection of resource IDs to check</param>
    /// <param name="isTreeOperation">Whether this is a tree operation</param>
    /// <param name="cToken">Cancellation token</param>
    /// <returns>Dictionary mapping resource ID to highest priority role</returns>
    Task<Dictionary<string, AccessRole>> GetOperationsOnResources(UserDto user,
        AccessRuleResourceType resourceType,
        IEnumerable<string> resourceIds,
        bool isTreeOperation = false,
        CancellationToken cToken = default);
    /// <summary>
    /// Gets all resource IDs that the user has access to with at least the specified role.
    /// This method optimizes performance by querying only resources with assigned rules,
    /// rather than checking all resources in the system.
    /// </summary>
    /// <param name="user">The user to check access for</param>
    /// <param name="resourceType">The type of resource</param>
    /// <param name="role">Minimum required permission level (Read, Edit, Modify, Create...)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Collection of resource IDs the user can access at the specified role level</returns>
    Task<HashSet<string>> GetAccessibleResourceIdsAsync(
        UserDto user,
        AccessRuleResourceType resourceType,
        AccessRole role,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes map ids and a TreeType instead of a resource type; the result is keyed by map id
    /// string.
    /// </summary>
    Task<Dictionary<string, AccessRole>> GetOperationsOnHierarchicalResources(
        UserDto user,
        IReadOnlyCollection<string> mapIds,
        TreeType treeType,
        CancellationToken cancellationToken);

    /// <summary>
    /// Same check as IsResourceAccessible, but over a list of ids with one combined result.
    /// </summary>
    Task<bool> AreResourcesAccessible(UserDto userDto,
        AccessRuleResourceType resourceType,
        AccessRole role,
        List<string> resourceIds,
        CancellationToken cancellationToken);

    Task<bool> IsResourceAccessible(UserDto userDto,
        AccessRuleResourceType resourceType,
        AccessRole role,
        string resourceId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Gets resources that the user can access with at least the specified role.
    /// This method uses an optimized approach that:
    /// 1. First queries accessible resource IDs from rules (more efficient)
    /// 2. Then filters resources in memory only for accessible ones
    /// 
    /// If resources is not null but empty, and role is Read or Default, returns an empty collection
    /// since no resources exist to filter.
    /// 
    /// When resources is null or has items and role is Read/Default, resources without explicit
    /// rules are also included based on IsReadAccessForUnspecifiedResources setting.
    /// </summary>
    /// <typeparam name="T">Resource entity type</typeparam>
    /// <param name="user">The user requesting access</param>
    /// <param name="resourceType">The type of resource (Maps, DynamicTables, etc.)</param>
    /// <param name="resources">Collection of resources to filter. If null or empty, optimized path will be used</param>
    /// <param name="role">Minimum required permission level (Read, Edit, Modify, Create, etc.)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of resources that user can access with the required role</returns>
    Task<List<T>> GetAccessibleResourcesAsync<T, TK>(
        UserDto user,
        AccessRuleResourceType resourceType,
        IEnumerable<T> resources,
        AccessRole role,
        CancellationToken cancellationToken) where T : IResource<TK, Guid>;
    
    /// <summary>
    /// Filters resources to only those the user can read (View role and above),
    /// where able to contribute one or more new properties via upadte operation.
    /// </summary>
    /// <typeparam name="T">The resource entity type.</typeparam>
    /// <param name="user">The user to check access for.</param>
    /// <param name="resourceType">The type of resource.</param>
    /// <param name="resourceIds">Collection of resource IDs to filter.</param>
    /// <param name="isTreeOperation">Whether this is a tree operation.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Dictionary mapping Resource to is data property update allowed.</returns>
    Task<Dictionary<T, bool>> FilterReadableResourcesWithUpdateOperation<T>(
        UserDto user,
        AccessRuleResourceType resourceType,
        IEnumerable<string> resourceIds,
        bool isTreeOperation,
        CancellationToken cancellationToken);

    /// <summary>
    /// Ids come in as strings but results are typed as T, so T must match the entities behind
    /// resourceType.
    /// </summary>
    Task<IReadOnlyCollection<T>> FilterEditableResources<T>(
        UserDto user,
        AccessRuleResourceType resourceType,
        IEnumerable<string> resourceIds,
        bool isTreeOperation,
        CancellationToken cancellationToken);
    
    Task<IReadOnlyCollection<T>> FilterReadableResources<T>(
        UserDto user,
        AccessRuleResourceType resourceType,
        IEnumerable<string> resourceIds,
        bool isTreeOperation,
        CancellationToken cancellationToken);

    /// <summary>
    /// Argument order is resourceId then role, the reverse of
    /// IResourceAccessesService.GetAccessibleUserIds.
    /// </summary>
    Task<HashSet<string>> GetAccessibleUsersIds(
        AccessRuleResourceType resourceType,
        string resourceId,
        AccessRole role,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves users from permission keys, not from a resource.
    /// </summary>
    Task<ICollection<string>> GetPermittedUsersAsync(PermissionKeys permissions, CancellationToken cancelToken);
}

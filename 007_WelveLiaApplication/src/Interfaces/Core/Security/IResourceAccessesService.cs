using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Models;
using WelveLia.Application.DTOs.ProcessModeling.Security;
using QLicenseCore;

namespace WelveLia.Application.Interfaces.Core.Security;

/// <summary>
/// Checks keyed by a string user id; IAccessEvaluationService has the UserDto-based counterparts.
/// </summary>
public interface IResourceAccessesService
{
    /// <summary>
    /// Needs the user's license type, and returns modifiers as a sequence, whereas
    /// IAccessEvaluationService.GetResourceAccessModifiers returns a single string.
    /// </summary>
    Task<IEnumerable<string>> GetModifiersByResource<T>(
        UserDto userDto,
        AccessRuleResourceType resourceType,
        T resourceId,
        bool isReadOnly,
        PMLicenseTypes userLicense,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns one bool for the whole id set.
    /// </summary>
    Task<bool> IsAvailableOperation(
        string userId,
        AccessRuleResourceType resourceType,
        AccessRole role,
        IEnumerable<string> resourceIds,
        CancellationToken cancellationToken);

    Task<HashSet<string>> GetAccessibleResourceIdsAsync(
        string userId,
        AccessRuleResourceType resourceType,
        AccessRole role,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// isTreeOperation defaults to false, so tree callers must opt in.
    /// </summary>
    Task<Dictionary<string, AccessRole>> GetAllowedOperationsByResources(
        string userId,
        AccessRuleResourceType resourceType,
        IEnumerable<string> resourceIds,
        bool isTreeOperation = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes map ids and a TreeType, not a resource type.
    /// </summary>
    Task<Dictionary<string, AccessRole>> GetAllowedOperationsByHierarchy(
        string userId,
        IReadOnlyCollection<string> mapIds,
        TreeType treeType,
        CancellationToken cancellationToken = default);
    
    
    /// <summary>
    /// Gets resources that the user can access with at least the specified role.
    /// 
    /// This method uses an optimized approach that:
    /// 1. First queries accessible IDs from rules (more efficient)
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
    /// <param name="cancellationToken">Cancellation token for async operations</param>
    /// <returns>List of resources that user can access with the required role</returns>
    Task<List<T>> GetAccessibleResourcesAsync<T, TK> (
        UserDto user,
        AccessRuleResourceType resourceType,
        IEnumerable<T> resources,
        AccessRole role,
        CancellationToken cancellationToken) where T : IResource<TK, Guid>;

    
    
    
    
    /// <summary>
    /// Argument order is role then resourceId, the reverse of
    /// IAccessEvaluationService.GetAccessibleUsersIds.
    /// </summary>
    Task<HashSet<string>> GetAccessibleUserIds(AccessRuleResourceType resourceType, 
        AccessRole role,
        string resourceId,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Result is keyed by string; each value is an AccessibleResourceInfoDto for the one resource.
    /// </summary>
    Task<Dictionary<string, AccessibleResourceInfoDto>> GetAccessibleResourceInfos(AccessRuleResourceType resourceType, 
        string resourceId,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Searches AccessRules of the role group that includes the specified user and resource type.
    /// Results can be filtered by minimum required role level and specific resource ID.
    /// If resourceId is specified, resources of type All will also be returned regardless of the resource ID parameter.
    /// </summary>
    /// <param name="userId">The unique identifier of the user to search AccessRules for</param>
    /// <param name="resourceType">The type of AccessRuleResource to include in search</param>
    /// <param name="minRole">The minimum required access role level. Default is Read</param>
    /// <param name="resourceId">The resource type of AccessRuleResource is All will be also returned</param>
    Task<IReadOnlyCollection<IdTitleDto<Guid>>> SearchAccessRulesByUserAndResource(
        string userId, 
        AccessRuleResourceType resourceType,
        AccessRole minRole,
        string resourceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Narrows the given users array to those with at least the role on the resource, instead of
    /// listing every user.
    /// </summary>
    Task<HashSet<string>> FilterAccessibleUserIds(
        string[] users,
        AccessRuleResourceType resourceType,
        AccessRole role,
        string resourceId,
        CancellationToken cancellationToken = default);
    
    /// <summary>Users that rules grant the role on this very resource id.</summary>
    Task<IEnumerable<string>> GetUserIdFromAccessRulesByResourceIdAndType(string resourceId, AccessRuleResourceType resourceType, AccessRole role, CancellationToken cancellationToken = default);

    /// <summary>Users whose combined role over all rules on the resource holds the role.</summary>
    Task<IEnumerable<string>> GetUserIdFromAccessResourcesByResourceIdAndType(string resourceId, AccessRuleResourceType resourceType, AccessRole role, CancellationToken cancellationToken = default);

    /// <summary>Users granted the role on a map above this one in a map tree (Spaces only).</summary>
    Task<IEnumerable<string>> GetAccessibleUsersFromHierarchyByResourceIdAndType(string resourceId, AccessRuleResourceType resourceType, AccessRole role, CancellationToken cancellationToken = default);
}

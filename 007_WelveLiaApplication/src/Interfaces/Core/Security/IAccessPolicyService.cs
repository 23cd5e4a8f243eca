using System.Linq.Expressions;
using WelveLia.Domain.Core.Licensing.Interface;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Models;
using WelveLia.Application.DTOs.Core.Identity;


namespace WelveLia.Application.Interfaces.Core.Security;

/// <summary>
/// Policy checks take a string user id; only GetAvailableResourceIdsAsync narrows by resource type.
/// </summary>
public interface IAccessPolicyService
{
    /// <summary>
    /// Performs single resource access check for a specified user. 
    /// </summary>
    Task<bool> CheckAccessSingleAsync(string userId, string resourceId, CancellationToken cancellationToken = default);


    /// <summary>
    /// Performs multiple resource access check for a specified user.
    /// </summary>
    Task<Dictionary<string, bool>> CheckAccessMultipleAsync(string userId, IReadOnlyCollection<string> resourceIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Performs any resource access check for a specified user.
    /// </summary>
    Task<bool> CheckAccessAnyAsync(string userId, IReadOnlyCollection<string> resourceIds, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets available resource IDs by type from policy.
    /// </summary>
    Task<IReadOnlyCollection<string>> GetAvailableResourceIdsAsync(string userId, AccessRuleResourceType resourceType, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets role groups a given user belongs to.
    /// </summary>
    Task<List<Guid>> GetAccessRuleIdsByUserIdAsync(string userId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets users who belongs a given access rule.
    /// </summary>
    Task<IReadOnlyCollection<string>> GetUserIdsByAccessRuleAsync(AccessRule rule, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets users who belongs a collection of access rules.
    /// </summary>
    Task<Dictionary<Guid, IReadOnlyCollection<string>>> GetUserIdsByAccessRulesAsync(IReadOnlyCollection<AccessRule> rules, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes duplicate filters by entity id from provided collection
    /// </summary>
    /// <param name="rules">Collection of rules to remove equal filters from.</param>
    /// <param name="rulesToUpdate">Thus rules must be updated via DB.</param>
    /// <param name="filterType">Type of filter.</param>
    /// <param name="entityId">Id of entity</param>
    bool RemoveEqualFiltersByEntityId(IReadOnlyCollection<AccessRule> rules,PolicyFilterType filterType, string entityId, out IReadOnlyCollection<AccessRule> rulesToUpdate);
    
    /// <summary>
    /// Creates an user query without member sorting
    /// </summary>
    /// <returns></returns>
    IQueryable<UserRoleGroupDto> CrateUserQuery();

    /// <summary>
    /// Creates a filter predicate according to a provided filter type
    /// </summary>
    Expression<Func<T, bool>> GetFilterPredicate<T>(PolicyFilter filter);
    
    
    /// <summary>
    /// Filters an in-memory sequence; for a query the database should run, build an Expression with
    /// GetFilterPredicate.
    /// </summary>
    IEnumerable<UserRoleGroupDto> ApplyFilters(
        IEnumerable<PolicyFilter> filters, IEnumerable<UserRoleGroupDto> query);
    
    /// <summary>
    /// Retrieves list access rules containing user id.
    /// </summary>
    Task<IReadOnlyCollection<T>> GetRulesWhichIncludeUser<T>(string userId, CancellationToken cancellationToken = default) where T : class, IHasPolicyFilters;

}

/*
 * Abstract base for permission services. Subclasses supply the permission catalogue and role
 * filtering, while the base works out which stored permissions a user holds. It loads the enabled
 * access rules, asks the access policy service which users each rule selects, and collects the
 * permission keys of each rule that includes the user.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Models;

namespace WelveLia.Services.Core.AccessRules.Permissions.BasePermission;

public abstract class BasePermissionService : IPermissionService
{
    protected readonly PSDatabaseContext _dbContext;
    protected readonly IAccessPolicyService _accessPolicyService;

    protected BasePermissionService(PSDatabaseContext dbContext, IAccessPolicyService accessPolicyService)
    {
        _dbContext = dbContext;
        _accessPolicyService = accessPolicyService;
    }

    /// <summary>
    /// Projects lazily, so generateKey runs for each item only when the result is enumerated.
    /// </summary>
    protected static IEnumerable<string> ConstructPermissionKeys(Func<CreatePermission, string> generateKey,
        IEnumerable<CreatePermission> permissions)
    {
        return permissions.Select(generateKey);
    }

    public abstract List<string> GetPermissions();

    public abstract bool HasPermission(string permission);

    public abstract bool HasPermissionInModule(string module, string permission);

    public abstract IEnumerable<string> GetPermissionsByModule(string module);

    public abstract IEnumerable<string> FilterPermissionsByRole(IEnumerable<string> allPermissions, string role);

    /// <summary>
    /// Returns the distinct keys granted to userId by enabled rules that select the user, in no
    /// defined order. With no enabled rules it returns an empty list without calling the policy
    /// service.
    /// </summary>
    public virtual async Task<List<string>> GetAllUserPermissions(string userId, CancellationToken cancellationToken = default)
    {
        var rules = await _dbContext.AccessRules.Where(x=>x.Enable).AsNoTracking().ToArrayAsync(cancellationToken);
        if (rules.Length == 0) return new List<string>();
    
        var usersByRule = await _accessPolicyService.GetUserIdsByAccessRulesAsync(rules, cancellationToken);
    
        // The set merges a key granted by several rules into one entry.
        var union = new HashSet<string>();
        foreach (var (accessRuleId, accessRuleUsers) in usersByRule)
        {
            if (accessRuleUsers.Contains(userId))
            {
                // Runs one synchronous query for each matching rule, without the cancellation
                // token.
                var permissions =  _dbContext.AccessRulePermissions
                    .AsNoTracking()
                    .Where(x => x.AccessRuleId == accessRuleId)
                    .ToList();
                foreach (var accessRulePermission in permissions)
                {
                    union.Add(accessRulePermission.PermissionKey);
                }
            }
        }

        return union.ToList();
    }

    public abstract Task<IReadOnlyCollection<IdTitleDto<Guid>>> SearchAccessRulesByUserAndPermission(string userId, string permissionKey, CancellationToken cancellationToken = default);
    protected abstract IEnumerable<string> GetDefaultPermissions();
}

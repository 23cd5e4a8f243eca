/*
 * Builds access audit reports from the user store, access rules, shares and licence data.
 * GetByUserIdAsync lists the permissions and resources one user can reach.
 * GetAllowedUsersByPermissionKey lists the users who gain one permission, and
 * GetAllowedUsersByResource lists the users who reach one resource. GetAccessesByPermission and
 * GetAccessesByResource explain a single user's access to one item. Every path treats the role
 * name "Admin" as a shortcut that skips rule and share evaluation. Licence and module restrictions
 * are reported as flags, not used as filters. GenerateResourcesQuery is shared, listing resources
 * in the per-user audit and checking that a resource exists in the per-resource audit.
 */
using WelveLia.ViewModels.User;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.Application.DTOs.ProcessModeling.Security;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Extensions;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Identity.Enums;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.DTOs.Core.AccessAudit;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Identity.UserCrud;
using WelveLia.Services.Core.AccessRules;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Models;
using Microsoft.EntityFrameworkCore;
using WelveLia.ViewModels.Share;
using WelveLia.Services.Share;
using static WelveLia.Common.Constants;
using QLicenseCore;

namespace WelveLia.Services.Core.AccessAudit;
public class AccessAuditService(
    PSDatabaseContext dbContext,
    AiDbContext aiDbContext,
    IUserCrudService userService,
    IAccessPolicyService accessPolicyService,
    ILicensesService licensesService,
    ISettingsService settingsService,
    IResourceAccessesService resourceAccessesService,
    IShareAccessEvaluationService shareAccessEvaluationService,
    IPermissionService permissionService,
    IAccessRuleNamingService accessRuleNamingService) : IAccessAuditService, IScopedService
{
    /// <summary>
    /// The primary constructor parameters are kept in readonly fields, and the methods use only
    /// these fields. The AI database context is queried only for business processes.
    /// </summary>
    private readonly PSDatabaseContext _dbContext = dbContext;
    private readonly AiDbContext _aiDbContext = aiDbContext;
    private readonly IUserCrudService _userService = userService;
    private readonly IAccessPolicyService _accessPolicyService = accessPolicyService;
    private readonly IPermissionService _permissionService = permissionService;
    private readonly ILicensesService _licensesService = licensesService;
    private readonly ISettingsService _settingsService = settingsService;
    private readonly IResourceAccessesService _resourceAccessesService = resourceAccessesService;
    private readonly IShareAccessEvaluationService _shareAccessEvaluationService = shareAccessEvaluationService;
    private readonly IAccessRuleNamingService _accessRuleNamingService = accessRuleNamingService;

    /// <summary>
    /// Throws if the user is unknown, has no role or the role name matches no role row. A user without licence
    /// info gets back only basic details, with empty resource and permission lists.
    /// </summary>
    public async Task<AccessAuditByUserDto> GetByUserIdAsync(string userId, CancellationToken cancellationToken = default)
    {
        // A null result from GetById becomes a NotFoundException. User.Role holds a role name,
        // which is later compared with the literal "Admin".
        var user = await _userService.GetById(userId, cancellationToken) ?? throw new NotFoundException($"User {userId} is not found");
        if (string.IsNullOrEmpty(user.Role))
        {
            throw new BusinessValidationException("User has no role");
        }

        // The role row is matched by name, not by id, and projected to an id and name pair for the
        // report.
        var role = await _dbContext.Roles
            .Where(p => p.Name == user.Role)
            .Select(p => new IdTitleDto<string>(p.Id, p.Name))
            .FirstOrDefaultAsync(cancellationToken) ?? throw new NotFoundException($"Role {user.Role} is not found");


        IdTitleDto<int>[] groups;

        // When the user belongs to no group, no query is sent and the group list is an empty
        // array.
        if (user.Groups.NotEmpty())
        {
            groups = await _dbContext.Groups
                .Where(p => user.Groups.Contains(p.Id))
                .Select(p => new IdTitleDto<int>(p.Id, p.Name))
                .ToArrayAsync(cancellationToken);
        }
        else
        {
            groups = [];
        }

        // Only core and designer-development licences are requested. The result is keyed by user
        // id, and a missing key means the user holds neither type.
        var licenseInfos = await _licensesService.GetUserLicenseInfos(
            [user.Id],
            [PMLicenseTypes.CoreLicense, PMLicenseTypes.DesignerDevelopment],
            cancellationToken);

        // The record starts without a licence type and marked non-concurrent. The with-expression
        // further down copies it once the licence is known.
        var userAuditDto = new UserAuditDto(
            user.UserName,
            user.DisplayName,
            user.Email,
            user.Inactive,
            LicenseType: null,
            IsConcurrentLicense: false,
            Role: role,
            Groups: groups,
            AccessRules: []);

        if (!licenseInfos.TryGetValue(user.Id, out var licenseInfo))
        {
            return new AccessAuditByUserDto(userAuditDto, [], []);
        }

        // Admins get no rule list, since their access does not come from rules. Other users get
        // every rule whose membership includes them.
        var accessRules = user.Role == "Admin"
            ? []
            : await _accessPolicyService.GetRulesWhichIncludeUser<AccessRule>(userId, cancellationToken);

        userAuditDto = userAuditDto with
        {
            LicenseType = licenseInfo.LicenseType.GetEnumDescriptionOrName(),
            IsConcurrentLicense = licenseInfo.IsConcurrent,
            AccessRules = [.. accessRules.Select(p => new IdTitleDto<Guid>(p.Id, p.Name))]
        };

        // Admins are audited against the full permission set. Other users are audited against the
        // permissions gathered from their rules.
        var allPermissions = user.Role == "Admin" ? _permissionService.GetPermissions() : await _permissionService.GetAllUserPermissions(userId, cancellationToken);

        // ApplyModuleRestrictions returns the permissions still available under the current module
        // settings, so the Except gives the blocked ones. For example, all = {A, B, C} and allowed
        // = {A, C} gives blocked = {B}. With no permissions the call is skipped and the blocked
        // set is empty.
        var permissionModuleBasedRestrictions = allPermissions.NotEmpty() ? await AccessEvaluationService.ApplyModuleRestrictions(_settingsService, allPermissions) : [];
        var unreachableByModuleAvailabilities = allPermissions.Except(permissionModuleBasedRestrictions);

        // The same subtraction is done for the user's licence type. The result feeds
        // IsUnavailableByLicense on each permission.
        var permissionLicenseBasedRestrictions = AccessEvaluationService.ApplyLicenseRestrictions(allPermissions, licenseInfo.LicenseType);
        var unreachableByLicenseTypeSupport = allPermissions.Except(permissionLicenseBasedRestrictions);

        var permissionKeys = _accessRuleNamingService.GetAllPermissionKeys();

        // Only keys known to the naming service are reported. Each is flagged by membership in the
        // two blocked sets, so a key can be blocked by both.
        var permissionAudits = allPermissions.Where(permissionKeys.ContainsKey)
            .Select(p => new AccessPermissionAuditDto(
                p,
                IsUnavailableByLicense: unreachableByLicenseTypeSupport.Contains(p),
                IsUnavailableByModuleAvailability: unreachableByModuleAvailabilities.Contains(p)))
            .ToArray();

        var allResources = await GetAllResources(cancellationToken);

        var resourceAudits = new List<AccessResourceAuditDto>();

        foreach (var (resourceType, resourceIds) in allResources)
        {
            var resourcesCount = resourceIds.Count;

            var resourcesWithAccessToConnect = new List<AccessResourceAuditDto>(resourcesCount);

            // A resource type with no rows adds nothing to the report.
            if (resourceIds.IsEmpty())
            {
                continue;
            }

            // An admin is listed on every resource with the maximum role for that type. The
            // licence flags start false and are recomputed below.
            if (user.Role == "Admin")
            {
                resourcesWithAccessToConnect.AddRange(resourceIds.Select(p => new AccessResourceAuditDto(resourceType, AccessRoleConstants.GetMaxAccessRole(resourceType), p, false, false)));
            }
            else
            {
                // Non-admins get two dictionaries keyed by resource id, one from shares and one
                // from access rules, each giving an AccessRole. The flag passed to the rule lookup
                // is true only for maps.
                var sharedResourceRoles = await _shareAccessEvaluationService.GetShareAccessRoles(user.Id.ToString(), resourceType, resourceIds.ToArray(), cancellationToken);

                var allowedResourcesIdWithRoleByShares = sharedResourceRoles;

                var allowedResourcesIdWithRoleByAccessRules = await _resourceAccessesService.GetAllowedOperationsByResources(
                    user.Id.ToString(),
                    resourceType,
                    resourceIds,
                    resourceType == AccessRuleResourceType.Map,
                    cancellationToken);

                // A resource is kept if either source grants access. Because AccessRole is
                // combined as flags, a resource shared with one role and granted another by a rule
                // ends up with both.
                var allowedResources = resourceIds.Where(p =>
                        allowedResourcesIdWithRoleByShares.ContainsKey(p) ||
                        allowedResourcesIdWithRoleByAccessRules.ContainsKey(p))
                    .Select(p =>
                    {
                        // default(AccessRole) is the zero value with no flags set, so the result
                        // holds only what the two sources add.
                        var combinedRole = default(AccessRole);

                        if (allowedResourcesIdWithRoleByShares.TryGetValue(p, out var shareRole))
                        {
                            combinedRole |= shareRole;
                        }

                        if (allowedResourcesIdWithRoleByAccessRules.TryGetValue(p, out var accessRuleRole))
                        {
                            combinedRole |= accessRuleRole;
                        }

                        return (ResourceId: p, Role: combinedRole);
                    })
                    .ToArray();

                resourcesWithAccessToConnect.AddRange(allowedResources.Select(p => new AccessResourceAuditDto(resourceType, p.Role, p.ResourceId, false, false)));
            }

            // Reading is flagged unavailable when the licence does not support the resource type.
            // Editing is flagged unavailable when the licence is designer-development and the role
            // carries the Editor flag.
            resourceAudits.AddRange(resourcesWithAccessToConnect.Select(p => p with
            {
                IsReadingUnavailableByLicense = p.Type.NotSupportByLicense(licenseInfo.LicenseType),
                IsEditingUnavailableByLicense = licenseInfo.LicenseType == PMLicenseTypes.DesignerDevelopment && p.Role.HasFlag(AccessRole.Editor)
            }));
        }

        return new AccessAuditByUserDto(userAuditDto, resourceAudits, permissionAudits);
    }

    /// <summary>
    /// Loads every resource id for each type that GenerateResourcesQuery has a query for (the
    /// others, Spaces among them, have none to list). The queries run one after another because a
    /// DbContext cannot run operations at the same time.
    /// </summary>
    private async Task<Dictionary<AccessRuleResourceType, IReadOnlyCollection<string>>> GetAllResources(CancellationToken cancellationToken)
    {
        // Every type listed here needs a case in GenerateResourcesQuery, otherwise building the
        // report throws NotImplementedException.
        AccessRuleResourceType[] resourceTypes = [AccessRuleResourceType.DataSet, AccessRuleResourceType.PropertyTemplates, AccessRuleResourceType.Map, AccessRuleResourceType.TaskRecorderProjects,
            AccessRuleResourceType.TaskRecordSeries, AccessRuleResourceType.BusinessProcesses, AccessRuleResourceType.Departments, AccessRuleResourceType.AutomationCandidates];

        var result = new Dictionary<AccessRuleResourceType, IReadOnlyCollection<string>>(resourceTypes.Length);

        foreach (var resourceType in resourceTypes)
        {
            var idsArray = await GenerateResourcesQuery(resourceType)
                .ToArrayAsync(cancellationToken);

            result.Add(resourceType, idsArray);
        }

        return result;
    }

    /// <summary>
    /// Every id is projected to a string so that resources with different key types share one id
    /// format. That string format is what the rule and share services and the existence check
    /// receive.
    /// </summary>
    private IQueryable<string> GenerateResourcesQuery(AccessRuleResourceType resourceType)
    {
        // Map ids come from two hierarchy tables, merged without duplicates. Departments are the
        // distinct non-empty names on task recorders, plus the constant "NO_DEPARTMENT", so that
        // id exists even with no recorders. Automation candidates with DeletedOn set are left out.
        // Business processes bypass the context's global query filters. Any other type throws.
        return resourceType switch
        {
            AccessRuleResourceType.DataSet => _dbContext.DataSets.Select(p => p.Id.ToString()),
            AccessRuleResourceType.PropertyTemplates => _dbContext.PropertyTemplates.Select(p => p.Id.ToString()),
            AccessRuleResourceType.Map => _dbContext.AnalyticHierarchies.Select(p => p.MapId.ToString())
                .Union(_dbContext.ProductHierarchies.Select(p => p.MapId.ToString()))
                .Distinct(),
            AccessRuleResourceType.TaskRecorderProjects => _dbContext.TaskRecorderProjects.Select(p => p.Id.ToString()),
            AccessRuleResourceType.TaskRecordSeries => _dbContext.TaskRecordSeriesList.Select(p => p.Id.ToString()),
            AccessRuleResourceType.BusinessProcesses => _aiDbContext.BusinessProcesses
                .IgnoreQueryFilters()
                .Select(businessProcess => businessProcess.Id.ToString()),
            AccessRuleResourceType.Departments => _dbContext.TaskRecorders.Where(p => p.Department != null && p.Department != "").Select(p => p.Department)
                .Distinct()
                .Union(["NO_DEPARTMENT"]),
            AccessRuleResourceType.AutomationCandidates => _dbContext.AutomationCandidates.Where(p => p.DeletedOn == null).Select(p => p.Id.ToString()),
            _ => throw new NotImplementedException($"Resource type {resourceType} is not implemented"),
        };
    }

    /// <summary>
    /// Validates the key, loads the enabled rules granting it, and resolves their members. It
    /// returns the licensed users who are admins or belong to at least one of those rules.
    /// </summary>
    public async Task<IReadOnlyCollection<PermissionAuditAllowedUserDto>> GetAllowedUsersByPermissionKey(string permissionKey, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(permissionKey))
        {
            throw new BusinessValidationException("Permission key is empty");
        }

        var permissionKeys = _accessRuleNamingService.GetAllPermissionKeys();

        if (!permissionKeys.ContainsKey(permissionKey))
        {
            throw new BusinessValidationException($"Permission key {permissionKey} is not found");
        }

        // Only enabled rules that list the key among their permissions are loaded, read-only.
        var rules = await _dbContext.AccessRules
            .Where(p => p.Enable &&
                        p.Permissions.Any(o => o.PermissionKey == permissionKey))
            .AsNoTracking()
            .ToArrayAsync(cancellationToken);

        // The result maps each rule id to its member user ids as strings. With no matching rules
        // the policy service is not called and the map is empty.
        var ruleIdsWithUserIds = rules.NotEmpty()
            ? await _accessPolicyService.GetUserIdsByAccessRulesAsync(rules, cancellationToken)
            : new Dictionary<Guid, IReadOnlyCollection<string>>();

        // GetUsers drops users without a core or designer-development licence, so they never
        // appear in the result.
        var users = await GetUsers(cancellationToken);

        // The module check does not depend on the user and is done once. An empty result means the
        // settings block the key, so "Reached" set to true means the permission is unavailable.
        var permissionModuleBasedRestrictions = await AccessEvaluationService.ApplyModuleRestrictions(_settingsService, [permissionKey]);
        var permissionModuleBasedRestrictionsReached = permissionModuleBasedRestrictions.IsEmpty();

        var reachableUsers = new List<PermissionAuditAllowedUserDto>();

        foreach (var user in users)
        {
            // The licence check runs per user because licence types differ. As with modules, an
            // empty result marks the permission as unavailable by licence.
            var permissionLicenseBasedRestrictions = AccessEvaluationService.ApplyLicenseRestrictions(
                [permissionKey],
                user.LicenseInfo.LicenseType);

            var permissionLicenseBasedRestrictionsReached = permissionLicenseBasedRestrictions.IsEmpty();

            // Admins are listed whatever the rules say, with an empty rule list.
            if (user.RoleName == "Admin")
            {
                reachableUsers.Add(new PermissionAuditAllowedUserDto(
                    user.Id,
                    user.UserName,
                    user.DisplayName,
                    user.Inactive,
                    IsUnavailableByLicense: permissionLicenseBasedRestrictionsReached,
                    IsUnavailableByModuleAvailability: permissionModuleBasedRestrictionsReached,
                    AccessRules: []));

                continue;
            }

            // Collects each rule whose member set contains the user. The rule's name is looked up
            // in the loaded rules by its id.
            var allowedRule = ruleIdsWithUserIds
                .Where(p => p.Value.Contains(user.Id.ToString()))
                .Select(p =>
                {
                    var rule = rules.First(o => o.Id == p.Key);
                    return new IdTitleDto<Guid>(rule.Id, rule.Name);
                })
                .ToArray();

            // A non-admin who belongs to no matching rule is not listed.
            if (!allowedRule.IsEmpty())
            {
                reachableUsers.Add(new PermissionAuditAllowedUserDto(
                    user.Id,
                    user.UserName,
                    user.DisplayName,
                    user.Inactive,
                    IsUnavailableByLicense: permissionLicenseBasedRestrictionsReached,
                    IsUnavailableByModuleAvailability: permissionModuleBasedRestrictionsReached,
                    AccessRules: allowedRule));
            }
        }

        return reachableUsers;
    }

    /// <summary>
    /// Pairs a user with a single role name and the user's licence info for the per-permission and
    /// per-resource audits.
    /// </summary>
    private record UserInnerDto(
        string Id,
        string UserName,
        string DisplayName,
        bool Inactive,
        string RoleName,
        LicenseInfoLiteDto LicenseInfo);

    /// <summary>
    /// The inner joins drop users without a user-role row or whose role id matches no role. A user
    /// with several role rows yields one row per role.
    /// </summary>
    private async Task<IReadOnlyCollection<UserInnerDto>> GetUsers(CancellationToken cancellationToken = default)
    {
        var users = await (
                from p in _dbContext.Users
                join r in _dbContext.UserRoles on p.Id equals r.UserId
                select new { p.Id, p.UserName, p.DisplayName, p.Inactive, r.RoleId })
            .Join(_dbContext.Roles, p => p.RoleId, r => r.Id, (p, r) => new
            {
                p.Id, p.UserName, p.DisplayName, p.Inactive, RoleName = r.Name
            })
            .ToArrayAsync(cancellationToken);

        var licenseInfos = await _licensesService.GetUserLicenseInfos(
            [.. users.Select(p => p.Id)],
            [PMLicenseTypes.DesignerDevelopment, PMLicenseTypes.CoreLicense],
            cancellationToken);

        // Users with no licence entry are skipped, so the list holds only licensed users. The
        // capacity is sized from the licence map.
        var usersWithLicenseInfo = new List<UserInnerDto>(licenseInfos.Count);

        foreach (var user in users)
        {
            if (licenseInfos.TryGetValue(user.Id, out var licenseInfo))
            {
                usersWithLicenseInfo.Add(new UserInnerDto(user.Id, user.UserName, user.DisplayName, user.Inactive, user.RoleName, licenseInfo));
            }
        }

        return usersWithLicenseInfo;
    }

    /// <summary>
    /// Throws on a blank id or an unknown resource. It then reports each licensed user who reaches
    /// the resource through rules or a share, and every admin.
    /// </summary>
    public async Task<IReadOnlyCollection<ResourceAuditAllowedUserDto>> GetAllowedUsersByResource(string resourceId, AccessRuleResourceType resourceType, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(resourceId))
        {
            throw new BusinessValidationException("Resource id is empty");
        }

        // Existence is checked with the same query used for listing, so an unsupported type throws
        // NotImplementedException. For departments, "NO_DEPARTMENT" counts as an existing
        // resource.
        var anyEntityWithId = await GenerateResourcesQuery(resourceType)
            .AnyAsync(p => p == resourceId, cancellationToken);

        if (!anyEntityWithId)
        {
            throw new NotFoundException("Resource is not found");
        }

        var users = await GetUsers(cancellationToken);

        var accessibleResources = await _resourceAccessesService
            .GetAccessibleResourceInfos(resourceType, resourceId, cancellationToken);

        var sharedInfos = await _shareAccessEvaluationService
            .GetSharedEntityInfos(resourceType, resourceId, cancellationToken);

        // Sharer ids are deduplicated so one query loads all their display names.
        var sharedByIds = sharedInfos.Values.Select(p => p.SharedBy).Distinct().ToArray();

        var mapUsers = await _dbContext.Users
            .Where(p => sharedByIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.DisplayName, cancellationToken);

        var userAudits = new List<ResourceAuditAllowedUserDto>(users.Count);

        foreach (var user in users)
        {
            if (user.RoleName == "Admin")
            {
                // For admins IsEditingUnavailableByLicense depends only on the licence, because the
                // maximum role is assumed. Rules and share stay empty.
                userAudits.Add(new ResourceAuditAllowedUserDto(
                    user.Id,
                    user.UserName,
                    user.DisplayName, user.Inactive,
                    AccessRoleConstants.GetMaxAccessRole(resourceType),
                    resourceType.NotSupportByLicense(user.LicenseInfo.LicenseType),
                    IsEditingUnavailableByLicense: user.LicenseInfo.LicenseType == PMLicenseTypes.CoreLicense,
                    AccessRules: [],
                    null));

                continue;
            }

            // A null role at the end means neither rules nor shares grant access, and the user is
            // left out.
            IReadOnlyCollection<IdTitleDto<Guid>> rules = [];
            ResourceShareInfoDto? shareInfo = null;
            AccessRole? resourceRole = null;

            if (accessibleResources.TryGetValue(user.Id, out var ruleInfo))
            {
                resourceRole = ruleInfo.Role;
                rules = ruleInfo.AccessRules;
            }

            if (sharedInfos.TryGetValue(user.Id, out var shareInfoFromDb))
            {
                // When both a rule and a share apply, their roles are combined as flags. Otherwise
                // the share role is used.
                resourceRole = resourceRole == null ? shareInfoFromDb.Role : resourceRole | shareInfoFromDb.Role;

                // Share details are dropped when the sharer's user row is not found, although the
                // share's role still counts.
                shareInfo = mapUsers.TryGetValue(shareInfoFromDb.SharedBy, out var sharedByName)
                    ? new ResourceShareInfoDto(shareInfoFromDb.SharedBy, sharedByName, shareInfoFromDb.SharedAt)
                    : null;
            }

            if (resourceRole.HasValue)
            {
                // Editing is flagged unavailable only when the combined role has the Editor flag
                // and the user holds a core licence.
                userAudits.Add(new ResourceAuditAllowedUserDto(
                    user.Id,
                    user.UserName,
                    user.DisplayName,
                    user.Inactive,
                    resourceRole.Value,
                    resourceType.NotSupportByLicense(user.LicenseInfo.LicenseType),
                    IsEditingUnavailableByLicense: resourceRole.Value.HasFlag(AccessRole.Editor) && user.LicenseInfo.LicenseType == PMLicenseTypes.CoreLicense,
                    AccessRules: rules,
                    SharedInfo: shareInfo));
            }
        }

        return userAudits;
    }

    /// <summary>
    /// Both ids must be non-blank. Admins get a true flag and no rules. Other users get the rules
    /// the permission service matches for that user and key.
    /// </summary>
    public async Task<AccessesDto> GetAccessesByPermission(AccessFilterByPermissionDto dto, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(dto.UserId))
        {
            throw new BusinessValidationException("User id is empty");
        }

        if (string.IsNullOrWhiteSpace(dto.PermissionKey))
        {
            throw new BusinessValidationException("Permission key is empty");
        }

        var user = await _userService.GetById(dto.UserId, cancellationToken);


        if (user.Role == "Admin")
        {
            return new AccessesDto(true, Array.Empty<IdTitleDto<Guid>>());
        }

        var matchedRules = await _permissionService.SearchAccessRulesByUserAndPermission(dto.UserId, dto.PermissionKey, cancellationToken);

        return new AccessesDto(false, matchedRules);
    }

    /// <summary>
    /// Admins get a true flag with no rules and no share. For other users, matching rules are
    /// always returned, and share details are added only when a share matches and the sharer's
    /// display name is found.
    /// </summary>
    public async Task<AccessesByResourceDto> GetAccessesByResource(AccessFilterByResourceDto dto, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(dto.UserId))
        {
            throw new BusinessValidationException("User id is empty");
        }

        if (string.IsNullOrWhiteSpace(dto.ResourceId))
        {
            throw new BusinessValidationException("Resource ID is empty");
        }

        var user = await _userService.GetById(dto.UserId, cancellationToken);

        if (user.Role == "Admin")
        {
            return new AccessesByResourceDto(true, [], null);
        }

        var matchedRulesByResource = await _resourceAccessesService
            .SearchAccessRulesByUserAndResource(
                dto.UserId,
                dto.ResourceType,
                dto.AccessRole,
                dto.ResourceId,
                cancellationToken);


        var shareInfo = await _shareAccessEvaluationService
            .SearchSharedEntityInfo(
                dto.UserId,
                dto.ResourceType,
                dto.AccessRole,
                dto.ResourceId,
                cancellationToken);

        if (shareInfo == null)
        {
            return new AccessesByResourceDto(false, matchedRulesByResource, null);
        }

        // Only the sharer's display name is read. A null result means no user row was found, and
        // the share is then left out of the answer.
        var sharedByUserName = await _dbContext.Users
            .Where(p => p.Id == shareInfo.SharedBy).Select(p => p.DisplayName)
            .FirstOrDefaultAsync(cancellationToken);

        if (sharedByUserName == null)
        {
            return new AccessesByResourceDto(false, matchedRulesByResource, null);
        }

        return new AccessesByResourceDto(false, matchedRulesByResource,
            new ResourceShareInfoDto(shareInfo.SharedBy, sharedByUserName, shareInfo.SharedAt));
    }
}

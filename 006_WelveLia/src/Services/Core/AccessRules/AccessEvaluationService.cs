using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.Core.Permission;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Domain.Core.Settings.Enums;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.Share;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Helpers;
using QLicenseCore;
using Parser = WelveLia.Helpers.Parser;
using System;
using TaskRecorderProject = WelveLia.Domain.TaskRecorder.Entities.TaskRecorderProject;
using TaskRecordSeries = WelveLia.Domain.TaskRecorder.Entities.TaskRecordSeries;
using AutomationCandidate = WelveLia.Domain.TaskRecorder.Entities.AutomationCandidate;

namespace WelveLia.Services.Core.AccessRules;

/// <summary>
/// Decides access by combining licence, module settings, the security-rule-disabled setting, roles,
/// shares, access rules and creator ownership. Admin users and the disabled-rules setting bypass
/// the per-resource checks, but the licence and resource-type caps still apply.
/// </summary>
public class AccessEvaluationService : IAccessEvaluationService
{
    private readonly ILicenseCheckerService _licenseCheckerService;
    private readonly PSDatabaseContext _dbContext;
    private readonly ILogger<AccessEvaluationService> _logger;
    private readonly IResourceAccessesService _resourceAccessesService;
    private readonly IShareAccessEvaluationService _shareAccessEvaluationService;
    private readonly IAccessPolicyService _accessPolicyService;
    private readonly IPermissionService _permissionService;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// These names are matched as substrings of permission keys, not as whole names.
    /// </summary>
    private static readonly string[] BaseModules = ["process-map", "process-tools", "admin", "process-registry", "business-structure", "notifications", "allocation"];
    private static readonly string[] BaseFunctions = ["approval-approver"];

    public AccessEvaluationService(
        ISettingsService settingsService,
        IPermissionService permissionService,
        ILogger<AccessEvaluationService> logger,
        ILicenseCheckerService licenseCheckerService,
        IResourceAccessesService resourceAccessesService,
        PSDatabaseContext dbContext,
        IShareAccessEvaluationService shareAccessEvaluationService,
        IAccessPolicyService accessPolicyService)
    {
        _settingsService = settingsService;
        _permissionService = permissionService;
        _logger = logger;
        _licenseCheckerService = licenseCheckerService;
        _resourceAccessesService = resourceAccessesService;
        _dbContext = dbContext;
        _shareAccessEvaluationService = shareAccessEvaluationService;
        _accessPolicyService = accessPolicyService;
    }

    /// <summary>
    /// Gates run in this order: caller filter, licence presence, module settings, licence level,
    /// then the admin, disabled-rules or per-user path. An empty list at any stage returns empty
    /// without further lookups.
    /// </summary>
    public async Task<PermissionKeys> GetPermissions(UserDto userDto, Func<string, bool>? permissionFilter = null, CancellationToken cancellationToken = default)
    {
        // A null filter keeps every permission.
        permissionFilter ??= _ => true;
        var allPermissions = _permissionService.GetPermissions().Where(permissionFilter).ToList();

        if (allPermissions.Count == 0)
        {
            return PermissionKeys.CreateEmpty();
        }

        PMLicenseTypes? userLicense = await _licenseCheckerService.GetUserLicenseAsync(userDto.Id.ToString(), cancellationToken);

        if (userLicense == null)
        {
            return PermissionKeys.CreateEmpty();
        }

        var isAdmin = userDto.IsInRole("Admin");

        allPermissions = await ApplyModuleRestrictions(_settingsService, allPermissions);

        if (allPermissions.Count == 0)
        {
            return PermissionKeys.CreateEmpty();
        }

        allPermissions = ApplyLicenseRestrictions(allPermissions, userLicense.Value);

        if (allPermissions.Count == 0)
        {
            return PermissionKeys.CreateEmpty();
        }

        // Admins get every permission that survived the module and licence filters, without
        // user-level rules.
        if (isAdmin)
        {
            return PermissionKeys.Create(allPermissions);
        }

        var securityRuleDisabled = await _settingsService.GetSecurityRuleDisabledSettings(cancellationToken);
        if (securityRuleDisabled)
        {
            // With security rules disabled, non-admins get the filtered set minus keys starting
            // with "permission.admin", narrowed by their role.
            return PermissionKeys.Create(_permissionService.FilterPermissionsByRole(ExcludeAdminPermissions(allPermissions), userDto.Role));
        }

        // In rule mode the user's own permission set replaces the list filtered above, so module
        // and licence restrictions must be applied again. The permissionFilter is not applied to
        // this list, so a caller wanting one key must check membership itself.
        allPermissions = await _permissionService.GetAllUserPermissions(userDto.Id.ToString(), cancellationToken);
        allPermissions = await ApplyModuleRestrictions(_settingsService, allPermissions);
        allPermissions = ApplyLicenseRestrictions(allPermissions, userLicense.Value);

        if (allPermissions.Count == 0)
        {
            return PermissionKeys.CreateEmpty();
        }

        return PermissionKeys.Create(allPermissions);
    }

    /// <summary>
    /// Retrieves a collection of user identifiers who have permission to access a resource based on the specified permissions.
    /// </summary>
    /// <remarks>The method evaluates the provided permissions against the access rules and returns only those
    /// users who are authorized. The search may be canceled by triggering the associated CancellationToken.</remarks>
    /// <param name="permissions">The set of permissions used to filter the list of users who are permitted to access the resource.</param>
    /// <param name="cancelToken">A cancellation token that can be used to cancel the asynchronous operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a collection of strings, where
    /// each string is a user identifier with permission to access the resource.</returns>
    public async Task<ICollection<string>> GetPermittedUsersAsync(PermissionKeys permissions, CancellationToken cancelToken)
    {
        // Loads every access rule that grants at least one of the requested permission keys.
        var accessRules = await _dbContext.AccessRules
            .Where(accessRule => accessRule.Permissions.Any(permission => permissions.Contains(permission.PermissionKey)))
            .ToArrayAsync(cancelToken);

        // Inactive users are excluded here, and each remaining user appears once for every role
        // held.
        var userIdsByRole =
            from user in _dbContext.Users.Where(p => p.Inactive == false)
            join role in _dbContext.UserRoles on user.Id equals role.UserId
            join roleEntity in _dbContext.Roles on role.RoleId equals roleEntity.Id
            select new { UserId = user.Id, RoleName = roleEntity.Name };

        ICollection<string> userIds;

        if (await _settingsService.GetSecurityRuleDisabledSettings(cancelToken))
        {
            // With security rules disabled, every active user holding any role other than Basic is
            // listed and access rules are not consulted. The inner joins leave out users with no
            // role.
            userIds = await userIdsByRole.Where(p => p.RoleName != "Basic").Select(p => p.UserId).ToArrayAsync(cancelToken);
        }
        else
        {
            // Admins are always included, whether or not any access rule matches them.
            var adminUserIds = await userIdsByRole.Where(p => p.RoleName == "Admin").Select(p => p.UserId).ToArrayAsync(cancelToken);

            var userIdsByAccessRules = await _accessPolicyService.GetUserIdsByAccessRulesAsync(accessRules, cancelToken);

            // Flattens the per-rule user lists and removes duplicates before the admins are added.
            var evaluatedIds = userIdsByAccessRules.Values.SelectMany(v => v).ToHashSet();
            userIds = evaluatedIds.AddRange(adminUserIds);
        }

        return userIds;
    }

    public async Task<bool> IsAllowedAction(UserDto user, string permissionKey, CancellationToken cancellationToken = default)
    {
        // The filter narrows the admin and disabled-rules paths to this one key. In rule mode the
        // full user set comes back, so the Contains check below is what decides.
        var permissions = await GetPermissions(user, p => p == permissionKey, cancellationToken);

        return permissions.Contains(permissionKey);
    }

    public async Task<bool> CanHaveAccessAsync<T>(UserDto userDto, AccessRuleResourceType resourceType, AccessRole role, IEnumerable<T> resourceIds, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(userDto);
        ArgumentNullException.ThrowIfNull(resourceIds);

        // Ticket users skip the licence lookup entirely, and only the resource type and role
        // decide.
        if (userDto.IsTicket && TicketUserHelper.IsResourceAccessible(resourceType, role))
        {
            return true;
        }

        var license = await _licenseCheckerService.GetUserLicenseAsync(userDto.Id.ToString(), cancellationToken);

        if (!license.HasValue)
        {
            return false;
        }

        var allowedAccessRoles = AccessRoleConstants.GetMaxAccessRole(resourceType);

        if (license.Value == PMLicenseTypes.TaskRecorder)
        {
            // Masking with Read keeps at most Read. If the type maximum has no Read bit, no role
            // remains and every request is refused.
            allowedAccessRoles &= AccessRole.Reader;
        }

        // This first check applies the type maximum and the licence cap. A second check follows
        // because disabled security rules then limit Basic users to Read.
        if (!allowedAccessRoles.HasFlag(role))
        {
            return false;
        }

        var securityRuleDisabled = await _settingsService.GetSecurityRuleDisabledSettings(cancellationToken);

        if (securityRuleDisabled && userDto.IsInRole("Basic"))
        {
            allowedAccessRoles &= AccessRole.Reader;
        }

        if (!allowedAccessRoles.HasFlag(role))
        {
            return false;
        }

        // This is reached only after both role checks. So under disabled security rules a Basic
        // user gets true for Read and has already been refused anything more.
        if (userDto.IsInRole("Admin") || securityRuleDisabled)
        {
            return true;
        }

        // The same distinct string ids are passed to the share check and compared against its
        // result.
        var resourceStringIds = resourceIds.Select(x => x.ToString()).Distinct().ToArray();
        var allowedEntitiesIdByShares = await _shareAccessEvaluationService.FilterSharedEntityIds(userDto.Id.ToString(), role, resourceType, resourceStringIds, cancellationToken);

        // SequenceEqual compares order as well as contents, so this shortcut holds only when the
        // share filter returns every distinct id in input order. Otherwise the access rules below
        // decide, and they are asked about all the ids, not just the unshared ones.
        if (allowedEntitiesIdByShares.SequenceEqual(resourceStringIds))
        {
            return true;
        }

        var allowedByAccessRules = await _resourceAccessesService.IsAvailableOperation(userDto.Id.ToString(), resourceType, role, resourceIds.Select(x => x.ToString()).Distinct(), cancellationToken);

        return allowedByAccessRules;
    }

    /// <summary>
    /// Returns a dictionary mapping resource identifiers to the list of operations a user is allowed to perform.
    /// For each supplied resource id the method determines permissions from shares, access rules and creator ownership,
    /// then limits the resulting operations to the maximum allowed for the resource type. If the user's license is not found
    /// an empty dictionary is returned. If the user is an admin or the security-rule-disabled setting is enabled all
    /// supplied resource ids are mapped to the maximum allowed operations.
    /// </summary>
    /// <param name="user">The user requesting access; must not be null.</param>
    /// <param name="resourceType">The resource type whose resources are being evaluated.</param>
    /// <param name="resourceIds">The collection of resource ids to evaluate; must not be null.</param>
    /// <param name="isTreeOperation">Flag indicating the request is part of a tree/hierarchical operation.</param>
    /// <param name="cancellationToken">Cancellation token to honor during asynchronous operations.</param>
    /// <returns>A dictionary from resource string id to the set of operations the user may perform.</returns>
    public async Task<Dictionary<string, AccessRole>> GetOperationsOnResources(UserDto user,
        AccessRuleResourceType resourceType,
        IEnumerable<string> resourceIds,
        bool isTreeOperation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(resourceIds);

        if (user.IsTicket && TicketUserHelper.IsResourceAccessible(resourceType, AccessRole.Reader))
        {
            // Ticket users get Read on every distinct requested id without any lookup, even ids
            // that match no resource.
            return resourceIds.Distinct().ToDictionary(id => id, _ => AccessRole.Reader);
        }

        var license = await _licenseCheckerService.GetUserLicenseAsync(user.Id.ToString(), cancellationToken);

        if (!license.HasValue)
        {
            return [];
        }

        var allowedAccessRole = AccessRoleConstants.GetMaxAccessRole(resourceType);

        if (license.Value == PMLicenseTypes.TaskRecorder)
        {
            allowedAccessRole &= AccessRole.Reader;
        }

        var securityRuleDisabled = await _settingsService.GetSecurityRuleDisabledSettings(cancellationToken);

        if (securityRuleDisabled && user.IsInRole("Basic"))
        {
            allowedAccessRole &= AccessRole.Reader;
        }

        if (user.IsInRole("Admin") || securityRuleDisabled)
        {
            // Every id gets the capped maximum here, which is Read only for a TaskRecorder licence
            // or for a Basic user under disabled rules.
            return resourceIds.Distinct().ToDictionary(k => k, _ => allowedAccessRole);
        }

        var allowedResourcesIdWithRoleByShares = await _shareAccessEvaluationService.GetShareAccessRoles(user.Id.ToString(), resourceType, resourceIds.ToArray(), cancellationToken);
        var allowedResourcesIdWithRoleByAccessRules = await _resourceAccessesService.GetAllowedOperationsByResources(user.Id.ToString(), resourceType, resourceIds.Distinct(), isTreeOperation, cancellationToken);

        // Creator ownership is consulted only in this non-hierarchical path.
        var creatorOwnedResourceIds = await GetCreatorOwnedResourceIdsAsync(user.Id, resourceType, resourceIds.Distinct(), cancellationToken);

        // Only ids granted by a share, an access rule or creator ownership appear in the result.
        // Ids without any grant are left out rather than mapped to an empty role, so callers must
        // treat a missing key as no access.
        return resourceIds.Distinct()
            .Where(p => allowedResourcesIdWithRoleByShares.ContainsKey(p) || allowedResourcesIdWithRoleByAccessRules.ContainsKey(p) || creatorOwnedResourceIds.Contains(p))
            .ToDictionary(p => p, p =>
            {
                // Every resource that reaches this point starts with Read, so a grant of only
                // Update still yields Read|Update before masking. Example: a share gives Update
                // and the type maximum is Read|Update|Delete, so the result is Read|Update. With a
                // TaskRecorder licence the mask cuts that to Read.
                var resultRole = AccessRole.Reader;

                if (allowedResourcesIdWithRoleByShares.TryGetValue(p, out var shareRole))
                {
                    resultRole |= shareRole;
                }

                if (allowedResourcesIdWithRoleByAccessRules.TryGetValue(p, out var accessRule))
                {
                    resultRole |= accessRule;
                }

                if (creatorOwnedResourceIds.Contains(p))
                {
                    // Creators get Read, Update and Delete on what they made, still cut down by
                    // the licence and type mask when the result is returned.
                    resultRole |= AccessRole.Editor;
                }

                return resultRole & allowedAccessRole;
            });
    }

    /// <summary>
    /// Retrieves a set of resource identifiers that the specified user can access for the given resource type and access role.
    /// Returns an empty set if the user license is not valid, returns <c>null</c> if the user is an admin or the
    /// security-rule-disabled setting is enabled (which indicates full/unbounded access), otherwise returns the accessible IDs.
    /// </summary>
    /// <param name="user">The user for whom access is being evaluated. Cannot be null.</param>
    /// <param name="resourceType">The type of resource to query (for example, documents, folders, projects).</param>
    /// <param name="role">The access role used for evaluation.</param>
    /// <param name="cancellationToken">A token to observe for cancellation requests.</param>
    /// <returns>
    /// A task that resolves to a <see cref="HashSet{String}"/> containing accessible resource IDs, or <c>null</c> when the user
    /// is admin or the security-rule-disabled setting applies (meaning caller can treat as "no filtering required").
    /// </returns>
    public async Task<HashSet<string>?> GetAccessibleResourceIdsAsync(
        UserDto user,
        AccessRuleResourceType resourceType,
        AccessRole role,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);

        var license = await _licenseCheckerService.GetUserLicenseAsync(user.Id.ToString(), cancellationToken);
        if (!license.HasValue)
        {
            return [];
        }

        var securityRuleDisabled = await _settingsService.GetSecurityRuleDisabledSettings(cancellationToken);
        if (user.IsInRole("Admin") || securityRuleDisabled)
        {
            // Null means no filtering is needed. This differs from the empty set returned when
            // there is no licence, so callers must not treat the two alike.
            return null;
        }

        var accessibleIds = await _resourceAccessesService.GetAccessibleResourceIdsAsync(user.Id.ToString(), resourceType, role, cancellationToken);
        return accessibleIds;
    }

    /// <summary>
    /// Collects resource identifiers that the specified user creator-owns for the requested resource type.
    /// </summary>
    /// <remarks>
    /// This method uses type-specific projections and a single set-based query to collect creator-owned ids.
    /// It intentionally avoids issuing multiple round-trips or per-item reflection at the application level
    /// and is cancellation-aware.
    /// </remarks>
    /// <param name="userId">The identifier of the user whose created resources are being enumerated.</param>
    /// <param name="resourceType">The type of resource to inspect (folder, document, project, etc.).</param>
    /// <param name="resourceIds">Candidate resource ids to filter by creator ownership; duplicates are ignored.</param>
    /// <param name="cancellationToken">A token to observe for cancellation while performing database queries.</param>
    /// <returns>
    /// A <see cref="HashSet{String}"/> containing the subset of <paramref name="resourceIds"/>
    /// that the specified user has created. If an unsupported <paramref name="resourceType"/> is supplied no resources will be produced.
    /// </returns>
    private async Task<HashSet<string>> GetCreatorOwnedResourceIdsAsync(
        Guid userId,
        AccessRuleResourceType resourceType,
        IEnumerable<string> resourceIds,
        CancellationToken cancellationToken)
    {
        // Ids that do not parse as the type's key are dropped silently. The returned ids are the
        // stored keys converted to text, so the ownership check in GetOperationsOnResources
        // matches a candidate only when it was written in that same text form.
        var candidates = resourceIds.Distinct().ToList();
        if (candidates.Count == 0)
        {
            return [];
        }

        switch (resourceType)
        {
            case AccessRuleResourceType.TaskRecorderProjects:
            {
                var projectIds = new HashSet<Guid>();
                foreach (var raw in candidates)
                {
                    if (Guid.TryParse(raw, out var id))
                    {
                        projectIds.Add(id);
                    }
                }

                // One query per call, filtering by creator and the parsed id set. An empty set
                // finds nothing.
                var createdIdsRaw = await _dbContext.TaskRecorderProjects
                    .AsNoTracking()
                    .Where(x => x.CreatedBy == userId && projectIds.Contains(x.Id))
                    .Select(x => x.Id.ToString())
                    .ToListAsync(cancellationToken);

                return createdIdsRaw.ToHashSet();
            }

            case AccessRuleResourceType.TaskRecordSeries:
            {
                var seriesIds = new HashSet<int>();
                foreach (var raw in candidates)
                {
                    if (int.TryParse(raw, out var id))
                    {
                        seriesIds.Add(id);
                    }
                }

                var createdIdsRaw = await _dbContext.TaskRecordSeriesList
                    .AsNoTracking()
                    .Where(x => x.CreatedBy == userId && seriesIds.Contains(x.Id))
                    .Select(x => x.Id.ToString())
                    .ToListAsync(cancellationToken);

                return createdIdsRaw.ToHashSet();
            }

            case AccessRuleResourceType.AutomationCandidates:
            {
                var candidateIds = new HashSet<Guid>();
                foreach (var raw in candidates)
                {
                    if (Guid.TryParse(raw, out var id))
                    {
                        candidateIds.Add(id);
                    }
                }

                var createdIdsRaw = await _dbContext.AutomationCandidates
                    .AsNoTracking()
                    .Where(x => x.CreatedBy == userId && candidateIds.Contains(x.Id))
                    .Select(x => x.Id.ToString())
                    .ToListAsync(cancellationToken);

                return createdIdsRaw.ToHashSet();
            }

            default:
                // Other resource types have no creator ownership, so none is added.
                return [];
        }
    }

    /// <summary>
    /// Computes the operations (allowed <see cref="AccessRole"/>s) that the specified user may perform on the
    /// provided hierarchical resources. Returns a dictionary mapping resource string id -> allowed operations.
    /// If the user's license is missing an empty dictionary is returned. If the user is an admin or the
    /// security-rule-disabled setting is enabled all supplied resource ids are mapped to the maximum allowed operations.
    /// </summary>
    /// <param name="user">The user whose access should be evaluated.</param>
    /// <param name="mapIds">The collection of resource (map) ids to evaluate.</param>
    /// <param name="treeType">The tree/hierarchy type used when resolving hierarchical permissions.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <returns>A dictionary mapping each supplied resource id to the set of allowed operations for the user.</returns>
    public async Task<Dictionary<string, AccessRole>> GetOperationsOnHierarchicalResources(
        UserDto user,
        IReadOnlyCollection<string> mapIds,
        TreeType treeType,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(mapIds);

        // Ticket access is judged as ProcessMap for every id, whatever the tree type.
        if (user.IsTicket && TicketUserHelper.IsResourceAccessible(AccessRuleResourceType.Map, AccessRole.Reader))
        {
            return mapIds.Distinct().ToDictionary(id => id, _ => AccessRole.Reader);
        }

        var license = await _licenseCheckerService.GetUserLicenseAsync(user.Id.ToString(), cancellationToken);

        if (!license.HasValue)
        {
            return [];
        }

        var allowedAccessRole = AccessRoleConstants.GetMaxAccessRole(AccessRuleResourceType.Map);

        if (license.Value == PMLicenseTypes.TaskRecorder)
        {
            allowedAccessRole &= AccessRole.Reader;
        }

        var securityRuleDisabled = await _settingsService.GetSecurityRuleDisabledSettings(cancellationToken);

        if (securityRuleDisabled && user.IsInRole("Basic"))
        {
            allowedAccessRole &= AccessRole.Reader;
        }

        if (user.IsInRole("Admin") || securityRuleDisabled)
        {
            return mapIds.Distinct().ToDictionary(k => k, _ => allowedAccessRole);
        }

        var allowedResourcesIdWithRoleByShares = await _shareAccessEvaluationService.GetShareAccessRoles(user.Id.ToString(), AccessRuleResourceType.Map, mapIds.ToArray(), cancellationToken);
        var allowedResourcesIdWithRoleByAccessRules = await _resourceAccessesService.GetAllowedOperationsByHierarchy(user.Id.ToString(), mapIds, treeType, cancellationToken);

        // This is the same merge as in GetOperationsOnResources but without creator ownership. Ids
        // granted by neither a share nor a hierarchy rule are left out.
        return mapIds.Distinct().Where(p => allowedResourcesIdWithRoleByShares.ContainsKey(p) || allowedResourcesIdWithRoleByAccessRules.ContainsKey(p))
            .ToDictionary(p => p, p =>
            {
                var resultRole = AccessRole.Reader;
                if (allowedResourcesIdWithRoleByShares.TryGetValue(p, out var shareAccessRole))
                {
                    resultRole |= shareAccessRole;
                }
                if (allowedResourcesIdWithRoleByAccessRules.TryGetValue(p, out var accessRule))
                {
                    resultRole |= accessRule;
                }

                resultRole &= allowedAccessRole;

                return resultRole;
            });
    }

    /// <summary>
    /// Retrieves a set of user IDs that have access to a specific resource with the minimum required access level.
    /// </summary>
    /// <remarks>The method considers both direct access rules and hierarchical resource permissions when
    /// determining eligible users. Access is granted to users who have explicit permissions or inherit permissions via
    /// resource hierarchy. Cancellation is supported via the <paramref name="cancellationToken"/> parameter, allowing
    /// the operation to be aborted if needed.</remarks>
    /// <param name="resourceType">The type of resource for which to determine user access. This specifies the category or classification of the
    /// resource.</param>
    /// <param name="resourceId">The unique identifier of the resource for which to evaluate user access.</param>
    /// <param name="accessRole">The minimum access level required for a user to be considered as having access to the resource.</param>
    /// <param name="cancellationToken">A token that can be used to cancel the asynchronous operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a HashSet of user IDs with access to the
    /// specified resource.</returns>
    public async Task<HashSet<string>> GetAccessibleUsersIds(AccessRuleResourceType resourceType, string resourceId,
        AccessRole accessRole, CancellationToken cancellationToken = default)
    {
        var userIdsByAccessRuleForGeneralResources = (await _resourceAccessesService.GetUserIdFromAccessResourcesByResourceIdAndType(resourceId, resourceType, accessRole, cancellationToken)).ToHashSet();

        var userIdsFromAccessRules = (await _resourceAccessesService.GetUserIdFromAccessRulesByResourceIdAndType(resourceId, resourceType, accessRole, cancellationToken)).ToHashSet();

        var usersByAccessRuleForHierarchyResources = (await _resourceAccessesService.GetAccessibleUsersFromHierarchyByResourceIdAndType(resourceId, resourceType, accessRole, cancellationToken)).ToHashSet();

        // Unions the three sources, and the HashSet keeps each user found in more than one source
        // only once.
        return [.. userIdsByAccessRuleForGeneralResources, .. userIdsFromAccessRules, .. usersByAccessRuleForHierarchyResources];
    }

    public async Task<List<T>> GetAccessibleResourcesAsync<T, TK>(
        UserDto user, 
        AccessRuleResourceType resourceType, 
        IEnumerable<T> resources,
        AccessRole accessRole,
        CancellationToken cancellationToken)
        where T : IResource<TK, Guid>
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(resources);

        var allowedAccessRole = AccessRoleConstants.GetMaxAccessRole(resourceType);

        var license = await _licenseCheckerService.GetUserLicenseAsync(user.Id.ToString(), cancellationToken);

        if (!license.HasValue)
        {
            return [];
        }

        if (license.Value == PMLicenseTypes.TaskRecorder)
        {
            allowedAccessRole &= AccessRole.Reader;
        }

        var securityRuleDisabled = await _settingsService.GetSecurityRuleDisabledSettings(cancellationToken);

        if (securityRuleDisabled && user.IsInRole("Basic"))
        {
            allowedAccessRole &= AccessRole.Reader;
        }

        // The requested role must fit within the licence-capped maximum, or nothing is returned.
        if (!allowedAccessRole.HasFlag(accessRole))
        {
            return [];
        }

        if (user.IsInRole("Admin") || securityRuleDisabled)
        {
            // Admins, and all users under disabled security rules, get the whole input list back
            // without per-resource checks.
            return resources.ToList();
        }

        var resourceIds = resources.Select(x => x.Id.ToString()).ToArray();

        var allowedByShares = await _shareAccessEvaluationService.FilterSharedEntityIds(user.Id.ToString(), accessRole, resourceType, resourceIds, cancellationToken);

        var allowedByAccessRules = await _resourceAccessesService.GetAccessibleResourcesAsync<T, TK>(user, resourceType, resources, accessRole, cancellationToken);

        // A resource passes if either a share or an access rule allows it.
        return resources.Where(p => allowedByShares.Contains(p.Id.ToString()) || allowedByAccessRules.Contains(p)).ToList();
    }

    public async Task<IReadOnlyCollection<T>> FilterReadableResources<T>(UserDto user, AccessRuleResourceType resourceType,
        IEnumerable<string> resourceIds, bool isTreeOperation, CancellationToken cancellationToken)
    {
        if (resourceIds.IsEmpty())
        {
            return [];
        }

        var hasOperations = await GetOperationsOnResources(user, resourceType, resourceIds, isTreeOperation, cancellationToken);

        return hasOperations.Where(p => p.Value.HasFlag(AccessRole.Reader)).Select(p => Parser.ConvertResourceId<T>(p.Key)).ToArray();
    }

    public async Task<IReadOnlyCollection<T>> FilterEditableResources<T>(UserDto user, AccessRuleResourceType resourceType,
        IEnumerable<string> resourceIds, bool isTreeOperation, CancellationToken cancellationToken)
    {
        if (resourceIds.IsEmpty())
        {
            return [];
        }

        var hasOperations = await GetOperationsOnResources(user, resourceType, resourceIds, isTreeOperation, cancellationToken);

        // HasFlag with a combined value needs all three bits, so Read|Update alone does not count
        // as editable.
        return hasOperations.Where(p => p.Value.HasFlag(AccessRole.Editor)).Select(p => Parser.ConvertResourceId<T>(p.Key)).ToArray();
    }

    /// <summary>
    /// Filters the provided resources and returns a map indicating which of them are readable by the user
    /// and whether the user also has the update and delete operations for each readable resource.
    /// </summary>
    public async Task<Dictionary<T, bool>> FilterReadableResourcesWithUpdateOperation<T>(
        UserDto user,
        AccessRuleResourceType resourceType,
        IEnumerable<string> resourceIds,
        bool isTreeOperation,
        CancellationToken cancellationToken)
    {
        if (resourceIds.IsEmpty())
        {
            return [];
        }

        var operations = await GetOperationsOnResources(user, resourceType, resourceIds, isTreeOperation, cancellationToken);

        return operations
            .Where(x => x.Value.HasFlag(AccessRole.Reader))
            .ToDictionary(
                x => Parser.ConvertResourceId<T>(x.Key),
                x => x.Value.HasFlag(AccessRole.Editor));
    }

    public async Task<bool> AreResourcesAccessible(UserDto userDto, AccessRuleResourceType resourceType, AccessRole accessRole, List<string> resourceIds, CancellationToken cancellationToken)
    {
        var resourceRoles = await GetOperationsOnResources(user: userDto, resourceType: resourceType, resourceIds: resourceIds, isTreeOperation: false, cancellationToken);

        // An empty map means no licence or no grants at all, so access is refused.
        if (resourceRoles.Count == 0)
        {
            return false;
        }

        return resourceIds.Distinct().All(id => resourceRoles.TryGetValue(id, out var grantedRole) && grantedRole.HasFlag(accessRole));
    }

    /// <summary>
    /// Checks if a user can access a specific resource with given access role
    /// </summary>
    /// <param name="userDto"></param>
    /// <param name="resourceType"></param>
    /// <param name="accessRole"></param>
    /// <param name="resourceId"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public Task<bool> IsResourceAccessible(UserDto userDto, AccessRuleResourceType resourceType, AccessRole accessRole, string resourceId, CancellationToken cancellationToken)
    {
        return CanHaveAccessAsync<string>(userDto, resourceType, accessRole, [resourceId], cancellationToken);
    }

    public async Task<string> GetResourceAccessModifiers<T>(UserDto userDto, AccessRuleResourceType resourceType, T resourseId, bool isReadOnly, CancellationToken cancellationToken)
    {
        PMLicenseTypes? license = await _licenseCheckerService.GetUserLicenseAsync(userDto.Id.ToString(), cancellationToken);

        if (!license.HasValue)
        {
            return string.Empty;
        }

        var parentResources = (await _resourceAccessesService.GetModifiersByResource(userDto, resourceType, resourseId, isReadOnly, license.Value, cancellationToken)).ToArray();

        // Modifiers are joined with no separator. Having no licence or no modifiers gives an empty
        // string.
        return parentResources.Length == 0 ? string.Empty : parentResources.Aggregate((a, b) => a + b);
    }

    /// <summary>
    /// Applies license-based restrictions to the provided set of permissions.
    /// </summary>
    /// <param name="permissions">
    /// The input collection of permission strings to be evaluated and filtered.
    /// </param>
    /// <param name="license">
    /// The PMLicenseTypes enum value representing the user's license level.
    /// Determines which permissions should be removed from the result list.
    /// </param>
    /// <returns>
    /// A List of strings containing the filtered permissions based on the license restrictions.
    /// For the "TaskRecorder" license, only basic modules and functions are retained.
    /// For other licenses, all input permissions are preserved.
    /// </returns>
    public static List<string> ApplyLicenseRestrictions(
        IEnumerable<string> permissions,
        PMLicenseTypes license)
    {
        List<string> filteredPermissions;

        if (license == PMLicenseTypes.TaskRecorder)
        {
            // Under a TaskRecorder licence, a key is kept only if its text contains a base module
            // name. It is then dropped if it ends with a ProActions suffix, unless it also
            // contains a base function name. Matching is by substring, so "admin" keeps any key
            // containing that text.
            filteredPermissions = permissions
                .Where(p => BaseModules.Any(p.Contains))
                .Where(p => !AccessRulesConstants.ProActions.Any(p.EndsWith) || BaseFunctions.Any(p.Contains))
                .ToList();
        }
        else
        {
            filteredPermissions = permissions.ToList();
        }

        return filteredPermissions;
    }

    /// <summary>
    /// Filters permissions by removing those that start with "permission.admin".
    /// When security rules are disabled, admin permissions should not be granted to non-admin users.
    /// </summary>
    /// <param name="permissions">
    /// The input collection of permission strings to be filtered.
    /// </param>
    /// <returns>
    /// A collection of permission strings that do not start with "permission.admin".
    /// </returns>
    private static IEnumerable<string> ExcludeAdminPermissions(IEnumerable<string> permissions)
    {
        return permissions.Where(p => !p.StartsWith("permission.admin"));
    }

    /// <summary>
    /// Filters a set of permissions based on module-related settings configured in the application.
    /// Specifically, it removes permissions associated with disabled modules (e.g., allocation, task-mining,
    /// process-analytics, artificial-intelligence) from the provided list.
    /// </summary>
    /// <param name="settingsService">
    /// The settings service used to check whether specific modules are enabled or disabled.
    /// </param>
    /// <param name="permissions">
    /// A collection of permission strings that may need to be filtered based on module settings.
    /// </param>
    /// <returns>
    /// A List of strings containing the filtered permissions. Permissions related to disabled modules
    /// are excluded from the returned list.
    /// </returns>
    public static async Task<List<string>> ApplyModuleRestrictions(ISettingsService settingsService, IEnumerable<string> permissions)
    {
        // Each filter is chained lazily and runs once, at the final ToList. The settings are read
        // one after another.
        var allocationEnabled = await settingsService.IsSettingEnabled(SettingsKey.allocation);
        if (!allocationEnabled)
        {
            // Substring match, so any key containing the module name anywhere is removed.
            permissions = permissions.Where(p => !p.Contains("allocation"));
        }

        var taskMiningEnabled = await settingsService.IsSettingEnabled(SettingsKey.taskmonitor);
        if (!taskMiningEnabled)
        {
            permissions = permissions.Where(p => !p.Contains("task-mining"));
        }

        var processAnalyticsEnabled = await settingsService.IsSettingEnabled(SettingsKey.processmining);
        if (!processAnalyticsEnabled)
        {
            permissions = permissions.Where(p => !p.Contains("process-analytics"));
        }

        var aiEnabled = await settingsService.IsSettingEnabled(SettingsKey.chatAi);
        if (!aiEnabled)
        {
            permissions = permissions.Where(p => !p.Contains("artificial-intelligence"));
        }

        var archiveProcess = await settingsService.IsSettingEnabled(SettingsKey.ArchiveProcessModule);
        if (archiveProcess)
        {
            permissions = permissions.Where(p => !p.Contains("archive-process"));
        }

        return permissions.ToList();
    }
}

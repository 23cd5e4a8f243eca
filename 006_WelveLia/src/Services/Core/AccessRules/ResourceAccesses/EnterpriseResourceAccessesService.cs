/*
 * Works out which access modifiers a user gets on one resource. A role ceiling comes from the
 * resource type and is narrowed to Reader for read-only calls or non-Enterprise licenses. Disabled
 * rules or the Admin role return early, and default resources get Reader. Otherwise the share role
 * and all matching access rules are OR-ed together, and the license cut is applied again.
 * IsDefaultResource keeps the ids of default dynamic tables and property templates in the cache
 * service for a day.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Common.Caching;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.ProcessModeling.Security;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.ProcessModeling.Map;
using WelveLia.Common;
using WelveLia.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.DynamicTable;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Core.AccessRules.ResourceAccesses.BaseResourceAccess;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.Share;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using QLicenseCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Services.Core.AccessRules.ResourceAccesses;

public class EnterpriseResourceAccessesService : BaseResourceAccessesService
{
    private readonly ISettingsService _settingsService;
    private readonly PSDatabaseContext _psDatabase;
    private readonly ICacheService _cacheService;
    private readonly IShareAccessEvaluationService _shareAccessEvaluationService;

    public EnterpriseResourceAccessesService(ISettingsService settingsService,
        PSDatabaseContext psDatabase,
        ICacheService cacheService,
        IMapRepository mapRepository,
        IAccessPolicyService accessPolicyService,
        IShareAccessEvaluationService shareAccessEvaluationService) : base(psDatabase, mapRepository, accessPolicyService)
    {
        _settingsService = settingsService;
        _psDatabase = psDatabase;
        _cacheService = cacheService;
        _shareAccessEvaluationService = shareAccessEvaluationService;
    }

    public override async Task<IEnumerable<string>> GetModifiersByResource<T>(UserDto userDto,
        AccessRuleResourceType resourceType,
        T resourceId, bool isReadOnly,
        PMLicenseTypes userLicense,
        CancellationToken token)
    {
        // Ids are compared as strings throughout, against rule entries and against database ids
        // converted with ToString, so their formats must match.
        var resourceIdString = resourceId.ToString();

        var baseAllowedAccessRole = AccessRoleConstants.GetMaxAccessRole(resourceType);

        if (isReadOnly)
        {
            // This is a flag intersection: the ceiling keeps only the bits it shares with Reader.
            baseAllowedAccessRole &= AccessRole.Reader;
        }

        if (userLicense != PMLicenseTypes.Enterprise)
        {
            baseAllowedAccessRole &= AccessRole.Reader;
        }

        var securityRuleDisabled = await _settingsService.GetSecurityRuleDisabledSettings(token);

        // This check comes before the Admin branch so that, with rules disabled, a Basic user gets
        // Reader even if also in Admin.
        if (securityRuleDisabled
            && userDto.IsInRole("Basic"))
        {
            // Если отключено применение правил и пользователь в роли Basic, то доступ только на просмотр
            return AccessRole.Reader.ToStringModifiers();
        }

        // This early result skips shares, rules and default resources, but it still carries the
        // read-only and license narrowing above.
        if (securityRuleDisabled
            || userDto.IsInRole("Admin"))
        {
            // Если отключено применение правил или пользователь в роли Admin, то отдается максимально допустимый доступ
            return baseAllowedAccessRole.ToStringModifiers();
        }

        // Default resources are checked after the Admin shortcut, so admins keep the full ceiling
        // on them.
        var isDefaultResource = await IsDefaultResource(resourceType, resourceIdString, token);

        if (isDefaultResource)
        {
            // Дефолтные ресурсы всегда имеют только доступ на просмотр
            return AccessRole.Reader.ToStringModifiers();
        }

        var userInfo = await GetUserInfos(token, userDto.Id.ToString());

        // Without user info no rule can match, so nothing is returned even if a share exists.
        if (userInfo.IsEmpty())
        {
            return [];
        }

        var shareRoleByResource = await _shareAccessEvaluationService.GetShareAccessRoles(userDto.Id.ToString(),
            resourceType,
            [resourceIdString],
            token);

        AccessRole? allowedAccessRole = null;

        // A missing entry leaves the role null, meaning there is no share.
        if (shareRoleByResource.TryGetValue(resourceIdString, out var shareAccessRole))
        {
            allowedAccessRole = shareAccessRole;
        }

        // Rules are consulted unless the share already holds every flag of the type's maximum
        // role. Example: a share giving only Reader while the maximum has more flags still falls
        // through, and a rule granting another flag then yields Reader OR that flag.
        if (allowedAccessRole is null || !allowedAccessRole.Value.HasFlag(AccessRoleConstants.GetMaxAccessRole(resourceType)))
        {
            var potentialRules = await GetPotentialAccessRulesWithResourcesByResourceId(resourceType,
                resourceIdString,
                token);

            foreach (var potentialRule in potentialRules)
            {
                if (IsUserInAccessRule(potentialRule.UserFilters, userInfo))
                {
                    // Each matching rule ORs its roles for this resource onto the running value,
                    // starting from zero when it is null. A matching rule with no entry for this
                    // resource therefore still turns null into an empty role, and that empty
                    // role's modifiers are returned.
                    allowedAccessRole = potentialRule.ResourceAccesses
                        .Where(p => p.ResourceId == resourceIdString)
                        .Select(x => x.Role)
                        .Aggregate(allowedAccessRole.GetValueOrDefault(), (acc, role) => acc | role);
                }
            }
        }

        if (allowedAccessRole is null)
        {
            // Нет доступных ролей
            return [];
        }

        // Applied again because shares and rules can grant more than a non-Enterprise license
        // allows.
        if (userLicense != PMLicenseTypes.Enterprise)
        {
            // Override allowed access role
            allowedAccessRole &= AccessRole.Reader;
        }

        return allowedAccessRole.Value.ToStringModifiers();
    }

    private async Task<bool> IsDefaultResource(AccessRuleResourceType resourceType,
        string resourceId,
        CancellationToken cToken)
    {
        // Only dynamic tables and property templates have default items; every other type is
        // treated as not default.
        var cacheKey = resourceType switch
        {
            AccessRuleResourceType.DynamicTable => $"DynamicTable.{CacheConstants.CachePrefixKey.STATIC}",
            AccessRuleResourceType.PropertyTemplate => $"PropertyTemplate.{CacheConstants.CachePrefixKey.STATIC}",
            _ => null
        };

        if (cacheKey is null)
        {
            return false;
        }

        // A missing or empty cached set counts as a miss, so the database is queried again
        // whenever no defaults were found.
        if (_cacheService.TryGetValue<HashSet<string>>(cacheKey, out var cachedDefaultItems) && cachedDefaultItems?.Count > 0)
        {
            return cachedDefaultItems.Contains(resourceId);
        }

        // Dynamic tables count as default when IsRequired is set, and property templates when
        // DefaultProperty is set.
        IQueryable<string>? query = resourceType switch
        {
            AccessRuleResourceType.DynamicTable => _psDatabase.DynamicTables.Where(dt => dt.IsRequired).Select(x => x.Id.ToString()),
            AccessRuleResourceType.PropertyTemplate => _psDatabase.PropertyTemplates.Where(pt => pt.DefaultProperty).Select(x => x.Id.ToString()),
            _ => null
        };

        if (query is null)
        {
            return false;
        }

        var defaultItems = await query.ToListAsync(cToken);

        // The whole id list is cached under the type's key for one day.
        await _cacheService.SetAsync(cacheKey, defaultItems, TimeSpan.FromDays(1), cToken);

        return defaultItems.Contains(resourceId);
    }
}

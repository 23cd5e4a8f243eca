/*
 * Decides which users may act on which resources. It reads enabled access rules from the database
 * and keeps, for each rule, only the accesses of the asked resource type. A rule applies to a user
 * when the access policy service's filters keep that user's info rows. Per-user checks load the
 * user's info and the candidate rules, skip rules that don't match the user, and compare the
 * granted ids with the requested ids. Per-resource queries go the other way: they run each rule's
 * filters over many users and OR the granted roles per user. For maps, dot-separated hierarchy
 * paths are loaded so that a grant on a map also reaches the maps whose path lies below it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.ProcessModeling.NodesMap;
using WelveLia.Application.DTOs.ProcessModeling.Security;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.ProcessModeling.Map;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using WelveLia.Shared.Models;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using QLicenseCore;

namespace WelveLia.Services.Core.AccessRules.ResourceAccesses.BaseResourceAccess;

/// <summary>
/// Base for resource access checks. Access comes only from enabled rules that have at least one
/// access of the asked resource type, and only when the rule's user filters match the user. Map
/// rights also reach maps below the granted map in the analytic or product hierarchy.
/// </summary>
public abstract class BaseResourceAccessesService(PSDatabaseContext dbContext, IMapRepository mapRepository, IAccessPolicyService accessPolicyService) : IResourceAccessesService {
    /// <summary>
    /// Left to derived classes. No method in this class calls it.
    /// </summary>
    public abstract Task<IEnumerable<string>> GetModifiersByResource<T>(UserDto userDto, AccessRuleResourceType resourceType, T resourceId, bool isReadOnly, PMLicenseTypes userLicense, CancellationToken cancellationToken);

    /// <summary>
    /// Returns true as soon as one rule that matches the user grants the role on one of the
    /// requested ids. Returns false for an unknown user or when no rule grants it. Because HasFlag
    /// is used, a granted role must contain every bit of the asked role, so asking for two flags at
    /// once needs one access that carries both.
    /// </summary>
    public virtual async Task<bool> IsAvailableOperation(string userId, AccessRuleResourceType resourceType, AccessRole role, IEnumerable<string> resourceIds, CancellationToken cancellationToken) {
        // An empty array means the access policy service has no rows for this user id, so nothing
        // can be granted.
        var userInfo = await GetUserInfos(cancellationToken, userId);
        if (userInfo.IsEmpty())
            return false;

        // Map and OrgStructure ids that are not GUIDs are dropped here. The sub-item types keep
        // an empty list because they compare the raw strings directly.
        var resourceGuidIds = resourceType is AccessRuleResourceType.Map or AccessRuleResourceType.OrgStructure
            ? resourceIds.Select(id => Guid.TryParse(id, out var guid) ? guid : Guid.Empty)
                .Where(g => g != Guid.Empty)
                .ToList()
            : [];

        // The rules come back already limited to enabled rules that have an access of this type
        // with the role, and each rule carries only those accesses.
        var potentialRulesAndResources = await GetPotentialAccessRulesWithResources(resourceType, role, cancellationToken);
        // These stay empty unless the switch below fills them for the matching type. The branches
        // of the later loop then find nothing to compare.
        Guid[]? orgStructureDataSetsIds = null;
        IReadOnlyCollection<MapIdWithPath> availableAnalyticHierarchies = Array.Empty<MapIdWithPath>();
        IReadOnlyCollection<MapIdWithPath> availableProductHierarchies = Array.Empty<MapIdWithPath>();
        IReadOnlyCollection<MapIdWithPath> requestedAnalyticHierarchies = Array.Empty<MapIdWithPath>();
        IReadOnlyCollection<MapIdWithPath> requestedProductHierarchies = Array.Empty<MapIdWithPath>();

        // Only OrgStructure and Map need data loaded before the loop; the other types compare
        // plain strings.
        switch (resourceType) {
            case AccessRuleResourceType.OrgStructure:
                // Finds which requested ids are data sets that have an org structure. Any hit lets
                // an OrgStructure grant of the rule pass in the loop, whatever id that grant
                // names.
                orgStructureDataSetsIds = await dbContext.DataSets
                    .Where(x => resourceGuidIds.Contains(x.Id) && x.OrgStructure != null)
                    .Select(x => x.Id)
                    .ToArrayAsync(cancellationToken);
                break;
            case AccessRuleResourceType.Map:
                // Collects the GUIDs of Map grants from rules that match this user. This keeps
                // the hierarchy load small.
                var availableMapIds = potentialRulesAndResources
                    .Where(p => IsUserInAccessRule(p.UserFilters, userInfo))
                    .SelectMany(p => p.ResourceAccesses)
                    .Where(p => p.AccessRuleResourceType == AccessRuleResourceType.Map && p.Role.HasFlag(role))
                    .Select(p => Guid.TryParse(p.ResourceId, out var mapId) ? mapId : Guid.Empty)
                    .Where(p => p != Guid.Empty)
                    .Distinct()
                    .ToArray();

                // Вычисляем все доступные иерархии пространств и продуктов
                availableAnalyticHierarchies = await GetHierarchiesMapIds<AnalyticHierarchy>(availableMapIds, cancellationToken);
                // Analytic and product hierarchies are separate sets of rows, so a granted map is
                // looked up in both and may have a path in either.
                availableProductHierarchies = await GetHierarchiesMapIds<ProductHierarchy>(availableMapIds, cancellationToken);

                // Вычисляем все запрашиваемые иерархии пространств и продуктов
                requestedAnalyticHierarchies = await GetHierarchiesMapIds<AnalyticHierarchy>(resourceGuidIds, cancellationToken);
                // The requested maps get their own paths, which are later compared against the
                // granted paths.
                requestedProductHierarchies = await GetHierarchiesMapIds<ProductHierarchy>(resourceGuidIds, cancellationToken);
                break;
        }

        // Rules whose user filters reject this user are skipped. The first matching access ends
        // the whole check.
        foreach (var p in potentialRulesAndResources) {
            if (!IsUserInAccessRule(p.UserFilters, userInfo))
                continue;

            // The role is checked again on each access of the rule, so only accesses that hold the
            // asked role can grant.
            var operations = p.ResourceAccesses.Where(x => x.Role.HasFlag(role)).ToArray();
            foreach (var o in operations) {
                switch (o.AccessRuleResourceType) {
                    case AccessRuleResourceType.OrgStructure:
                        // Example: if the requested ids include data set D and D has an org
                        // structure, any OrgStructure access of a matching rule returns true, even
                        // one naming another id.
                        if (orgStructureDataSetsIds is { Length: > 0 })
                            return true;

                        // When no requested id is such a data set, the access only counts if its
                        // id string equals a requested id.
                        if (resourceIds.Contains(o.ResourceId))
                            return true;
                        break;
                    // The match is an exact, case-sensitive string match, so the same GUID written
                    // in other letter case does not match.
                    case AccessRuleResourceType.Catalogs or AccessRuleResourceType.PropertyTemplates or AccessRuleResourceType.TaskRecorderProjects or AccessRuleResourceType.TaskRecordSeries
                        or AccessRuleResourceType.BusinessProcesses or AccessRuleResourceType.Departments or AccessRuleResourceType.AutomationCandidates:
                    case AccessRuleResourceType.Space_AnalyticHierarchy:
                    case AccessRuleResourceType.Space_Story:
                    case AccessRuleResourceType.Space_StoryStep:
                    case AccessRuleResourceType.Space_FormalizedDescription:
                    case AccessRuleResourceType.Space_Slider:
                    case AccessRuleResourceType.Space_Metric:
                        if (resourceIds.Contains(o.ResourceId))
                            return true;
                        break;
                    // Map grants whose id is not a GUID are passed over without error.
                    case AccessRuleResourceType.Map:
                        if (Guid.TryParse(o.ResourceId, out var ruleMapId)) {
                            // Only the first analytic row found for the granted map is used as the
                            // parent path.
                            var analyticHierarchy = availableAnalyticHierarchies.FirstOrDefault(p => p.Id == ruleMapId);
                            // Проверяем, имеет ли пользователь доступ к запрашиваемому ресурсу
                            if (analyticHierarchy is not null && requestedAnalyticHierarchies.Any(p => IsPathAtOrBelow(p.Path.ToString(), analyticHierarchy.Path.ToString())))
                                return true;

                            // Tried only when the analytic hierarchy gave no match, so a map can
                            // be reached through either hierarchy.
                            var productHierarchy = availableProductHierarchies.FirstOrDefault(p => p.Id == ruleMapId);
                            // Проверяем, имеет ли пользователь доступ к запрашиваемому ресурсу
                            if (productHierarchy is not null && requestedProductHierarchies.Any(p => IsPathAtOrBelow(p.Path.ToString(), productHierarchy.Path.ToString())))
                                return true;
                        }
                        break;
                    // Any resource type not listed above throws, so a new resource type must be
                    // added to this switch before it can be checked.
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        // No matching rule granted the role on any requested id.
        return false;
    }

    /// <summary>
    /// Returns the raw resource ids of matching rules. Map grants are not expanded to maps below
    /// them.
    /// </summary>
    public virtual async Task<HashSet<string>> GetAccessibleResourceIdsAsync(string userId, AccessRuleResourceType resourceType, AccessRole role, CancellationToken cancellationToken = default) {
        // An unknown user gets an empty set instead of an error.
        var userInfo = await GetUserInfos(cancellationToken, userId);
        if (userInfo.IsEmpty())
            return [];

        var potentialRulesAndResources = await GetPotentialAccessRulesWithResources(resourceType, role, cancellationToken);

        // The set merges ids granted by several rules. Ids are returned exactly as stored,
        // including ones that are not GUIDs.
        return potentialRulesAndResources
            .Where(p => IsUserInAccessRule(p.UserFilters, userInfo)).SelectMany(p => p.ResourceAccesses)
            .Select(p => p.ResourceId)
            .ToHashSet();
    }

    /// <summary>
    /// Pairs a map id with one of its hierarchy paths. A map that has several rows gives several
    /// pairs.
    /// </summary>
    internal record MapIdWithPath(Guid Id, LTree Path);

    /// <summary>
    /// True when path equals parentPath or lies below it. Example: parent "3.8" accepts "3.8" and
    /// "3.8.1" but rejects "3.81" and "3".
    /// </summary>
    private static bool IsPathAtOrBelow(string path, string parentPath) {
        return path == parentPath
               || (path.Length > parentPath.Length && path.StartsWith(parentPath) && path[parentPath.Length] == '.');
    }

    /// <summary>
    ///     Загружает иерархии из карт по их Id
    /// </summary>
    /// <param name="mapIds">Идентификаторы карт</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <typeparam name="T">Тип иерархии</typeparam>
    private async Task<IReadOnlyCollection<MapIdWithPath>> GetHierarchiesMapIds<T>(IReadOnlyCollection<Guid> mapIds, CancellationToken cancellationToken = default) where T : BaseHierarchy {
        // An empty id list returns at once, without querying the database.
        if (mapIds.IsEmpty())
            return [];

        // Each row of the hierarchy set whose MapId is requested becomes one pair, and the
        // Contains is translated into the query.
        return await dbContext.Set<T>()
            .Where(p => mapIds.Contains(p.MapId))
            .Select(p => new MapIdWithPath(p.MapId, p.Path))
            .ToArrayAsync(cancellationToken);
    }

    /// <summary>
    /// Tree variant: it checks only the hierarchy that treeType names, and a granted role is cut to
    /// Reader on maps that are not roots. A treeType that is neither Analytic nor Product leaves
    /// both flags false, so the private overload throws ArgumentException.
    /// </summary>
    public virtual Task<Dictionary<string, AccessRole>> GetAllowedOperationsByHierarchy(string userId, IReadOnlyCollection<string> mapIds, TreeType treeType, CancellationToken cancellationToken = default) {
        return GetAllowedOperationsByResources(
            userId,
            AccessRuleResourceType.Map,
            mapIds,
            true,
            treeType == TreeType.Analytic,
            treeType == TreeType.Product,
            cancellationToken);
    }

    /// <summary>
    /// Non-tree callers check both hierarchies for maps. For other resource types the two hierarchy
    /// flags have no effect.
    /// </summary>
    public virtual Task<Dictionary<string, AccessRole>> GetAllowedOperationsByResources(string userId, AccessRuleResourceType resourceType, IEnumerable<string> resourceIds, bool isTreeOperation = false, CancellationToken cancellationToken = default) {
        return GetAllowedOperationsByResources(userId, resourceType, resourceIds, isTreeOperation, true, true, cancellationToken);
    }

    /// <summary>
    /// Builds a map from resource id to the OR of every role that matching rules grant on it. For
    /// maps, roles granted on ancestor maps are included.
    /// </summary>
    private async Task<Dictionary<string, AccessRole>> GetAllowedOperationsByResources(string userId, AccessRuleResourceType resourceType, IEnumerable<string> resourceIds, bool isTreeOperation = false, bool shouldCheckAnalyticHierarchy = false, bool shouldCheckProductHierarchy = false, CancellationToken cancellationToken = default) {
        var userInfo = await GetUserInfos(cancellationToken, userId);
        if (userInfo.IsEmpty())
            return [];

        // No role filter here, because the result has to report every role that was granted.
        var potentialRulesAndResources = await GetPotentialAccessRulesWithResources(resourceType, cancellationToken);
        var allowedResourcesOperations = new List<AllowedResourceDto>();
        Dictionary<Guid, MapHierarchyDto> availableAnalyticHierarchies = [];
        Dictionary<Guid, MapHierarchyDto> availableProductHierarchies = [];
        var parsedRequestedResourceGuids = new List<Guid>();

        // Only Map and OrgStructure compare ids as GUIDs. Ids that don't parse and duplicates are
        // dropped here.
        if (resourceType is AccessRuleResourceType.OrgStructure or AccessRuleResourceType.Map)
            parsedRequestedResourceGuids = resourceIds
                .Select(x => Guid.TryParse(x, out var guid) ? guid : Guid.Empty)
                .Where(guid => guid != Guid.Empty)
                .Distinct()
                .ToList();

        // Checked before any loading, so a Map request with both hierarchy flags false fails at
        // once.
        if (resourceType == AccessRuleResourceType.Map) {
            if (!shouldCheckAnalyticHierarchy && !shouldCheckProductHierarchy)
                throw new ArgumentException("At least one of shouldCheckAnalyticHierarchy or shouldCheckProductHierarchy must be true");

            // The requested maps and the maps granted by every candidate rule, even rules that
            // don't match this user, are loaded in one batch per hierarchy. The loop below can
            // then look up paths on both sides.
            var availableMapIds = new HashSet<Guid>(parsedRequestedResourceGuids);
            foreach (var p in potentialRulesAndResources)
            foreach (var r in p.ResourceAccesses)
                if (Guid.TryParse(r.ResourceId, out var mapId) && mapId != Guid.Empty)
                    availableMapIds.Add(mapId);

            // Skipped when nothing parses, which leaves both dictionaries empty and adds no
            // hierarchy-based grants.
            if (availableMapIds.NotEmpty()) {
                if (shouldCheckAnalyticHierarchy)
                    availableAnalyticHierarchies = await mapRepository.GetHierarchyInfoBatchAsync<AnalyticHierarchy>(availableMapIds, cancellationToken);

                if (shouldCheckProductHierarchy)
                    availableProductHierarchies = await mapRepository.GetHierarchyInfoBatchAsync<ProductHierarchy>(availableMapIds, cancellationToken);
            }
        }

        // Only rules whose user filters keep this user add entries to the shared list.
        foreach (var accessRule in potentialRulesAndResources) {
            if (!IsUserInAccessRule(accessRule.UserFilters, userInfo))
                continue;

            switch (resourceType) {
                // Если это дерево,
                // то проверяем, может ли пользователь получить доступ к запрашиваемому дереву через одно из правил
                case AccessRuleResourceType.Map: {
                    // GUID list for the ancestor search, and a lookup of each access by its map
                    // id. ToDictionary throws ArgumentException if one rule has two accesses whose
                    // ids parse to the same GUID.
                    var allowedResourceIds = accessRule.ResourceAccesses
                        .Select(x => Guid.TryParse(x.ResourceId, out var guid) ? guid : Guid.Empty)
                        .Where(guid => guid != Guid.Empty)
                        .ToArray();
                    var allowedResourcesLookup = accessRule.ResourceAccesses
                        .Where(x => Guid.TryParse(x.ResourceId, out _))
                        .ToDictionary(x => Guid.Parse(x.ResourceId));

                    // Runs once per hierarchy over the same list. A direct grant can therefore be
                    // added twice, and the OR at the end merges those entries.
                    CheckHierarchyAccessAndAddOperations(isTreeOperation, allowedResourceIds, allowedResourcesLookup, parsedRequestedResourceGuids, availableAnalyticHierarchies, allowedResourcesOperations);
                    CheckHierarchyAccessAndAddOperations(isTreeOperation, allowedResourceIds, allowedResourcesLookup, parsedRequestedResourceGuids, availableProductHierarchies, allowedResourcesOperations);
                }
                    break;
                default: {
                    // Re-queried for each matching rule. The result depends only on the requested
                    // ids.
                    Guid[]? orgStructureDataSetsIds = null;
                    if (resourceType == AccessRuleResourceType.OrgStructure) {
                        // Если правило имеет доступ к OrgStructure, то все OrgStructure являются доступными
                        // Чтобы не получать все OrgStructure, мы делаем сразу по этому проверку здесь
                        var dataSetsIds = await dbContext.DataSets
                            .Where(x => parsedRequestedResourceGuids.Contains(x.Id) && x.OrgStructure != null)
                            .Select(x => x.Id)
                            .ToArrayAsync(cancellationToken);
                        orgStructureDataSetsIds = dataSetsIds;
                    }

                    // For OrgStructure every access of the rule is used. For sub-item types and the
                    // types the access audit lists only accesses whose id is among the requested ids are used.
                    foreach (var access in accessRule.ResourceAccesses)
                        if (resourceType == AccessRuleResourceType.OrgStructure
                            || resourceIds.Contains(access.ResourceId))
                            switch (access.AccessRuleResourceType) {
                                // These types add the access's own id with its own role.
                                case AccessRuleResourceType.Catalogs or AccessRuleResourceType.PropertyTemplates or AccessRuleResourceType.Map or AccessRuleResourceType.TaskRecorderProjects
                                    or AccessRuleResourceType.TaskRecordSeries or AccessRuleResourceType.BusinessProcesses or AccessRuleResourceType.Departments or AccessRuleResourceType.AutomationCandidates:
                                case AccessRuleResourceType.Space_AnalyticHierarchy:
                                case AccessRuleResourceType.Space_Slider:
                                case AccessRuleResourceType.Space_Story:
                                case AccessRuleResourceType.Space_StoryStep:
                                case AccessRuleResourceType.Space_FormalizedDescription:
                                case AccessRuleResourceType.Space_Metric:
                                    allowedResourcesOperations.Add(new AllowedResourceDto(access.ResourceId, access.Role));
                                    break;
                                // Each requested data set with an org structure gets Reader and
                                // Embed, whatever role the access holds. The access's own id also
                                // gets its role. Example: a grant on X with role R and a requested
                                // data set D give D Reader|Embed and X R.
                                case AccessRuleResourceType.OrgStructure:
                                    // Если по правилу есть доступ на OrgStructure,
                                    // то у текущего пользователя есть доступ ко всем OrgStructure
                                    if (orgStructureDataSetsIds != null) {
                                        foreach (var id in orgStructureDataSetsIds) {
                                            allowedResourcesOperations.Add(new AllowedResourceDto(id.ToString(), AccessRole.Reader));
                                            allowedResourcesOperations.Add(new AllowedResourceDto(id.ToString(), AccessRole.Embed));
                                        }
                                    }
                                    allowedResourcesOperations.Add(new AllowedResourceDto(access.ResourceId, access.Role));
                                    break;
                                default:
                                    // An access type not listed here throws, with the type in the
                                    // exception.
                                    throw new ArgumentOutOfRangeException(nameof(AccessRuleResourceType), access.AccessRuleResourceType, "Неизвестный тип ресурса правила доступа.");
                            }
                }
                    break;
            }
        }

        // Entries for the same id are ORed together. Example: Reader from one rule and Embed from
        // another give Reader|Embed. An empty list gives an empty dictionary.
        return allowedResourcesOperations
            .GroupBy(ar => ar.ResourceId)
            .ToDictionary(g => g.Key, g => g.Select(p => p.Role).Aggregate((a, b) => a | b));
    }

    /// <summary>
    /// For each requested map, adds the role of a direct grant and the roles of granted maps that
    /// lie above it in the given hierarchy.
    /// </summary>
    private static void CheckHierarchyAccessAndAddOperations(
        bool isTreeOperation,
        IReadOnlyCollection<Guid> allowedResourceIds,
        IReadOnlyDictionary<Guid, ResourceAccessesDto> allowedResourcesLookup,
        IReadOnlyCollection<Guid> requestedResourceIds,
        IReadOnlyDictionary<Guid, MapHierarchyDto> availableHierarchies,
        List<AllowedResourceDto> operations) {
        foreach (var requestedResourceId in requestedResourceIds) {
            // A root is a map with a non-empty path at level 1. A map that is missing from this
            // hierarchy is never a root.
            var isRoot = availableHierarchies.TryGetValue(requestedResourceId, out var requestedHierarchy)
                         && !string.IsNullOrEmpty(requestedHierarchy.Path)
                         && requestedHierarchy.NLevel == 1;

            if (allowedResourcesLookup.TryGetValue(requestedResourceId, out var access)) {
                // A direct grant gives its full role to roots and to non-tree operations. A tree
                // operation on a deeper map gets only Reader from it.
                if (isRoot || !isTreeOperation) {
                    operations.Add(new AllowedResourceDto(requestedResourceId.ToString(), access.Role));
                }
                else {
                    operations.Add(new AllowedResourceDto(requestedResourceId.ToString(), AccessRole.Reader));
                }
            }

            // The ancestor search needs the requested map's path in this hierarchy and at least
            // one GUID grant in the rule.
            if (allowedResourceIds.NotEmpty()
                && availableHierarchies.TryGetValue(requestedResourceId, out var requestedInfo)
                && requestedInfo.Path != null) {
                var requestedPath = requestedInfo.Path.ToString();
                var ancestorIds = new List<Guid>();

                // The requested map itself and granted maps without a path here are skipped. The
                // direct grant was handled above.
                foreach (var allowedResourceId in allowedResourceIds) {
                    if (allowedResourceId == requestedResourceId)
                        continue;

                    if (!availableHierarchies.TryGetValue(allowedResourceId, out var allowedInfo) || allowedInfo.Path == null)
                        continue;

                    var allowedPath = allowedInfo.Path.ToString();
                    // Same test as IsPathAtOrBelow, strictly below. Example: granted "1.2" is an
                    // ancestor of requested "1.2.7", but not of "1.27".
                    if (!string.IsNullOrEmpty(allowedPath)
                        && requestedPath.Length > allowedPath.Length
                        && requestedPath.StartsWith(allowedPath)
                        && requestedPath[allowedPath.Length] == '.') {
                        ancestorIds.Add(allowedResourceId);
                    }
                }

                // An ancestor's role is added in full, even for tree operations, unlike a direct
                // grant on a non-root map.
                foreach (var ancestorId in ancestorIds) {
                    if (allowedResourcesLookup.TryGetValue(ancestorId, out var ancestorAccess)) {
                        operations.Add(new AllowedResourceDto(requestedResourceId.ToString(), ancestorAccess.Role));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Keeps only resources whose id string equals a granted id with the role. Map grants are
    /// skipped, so maps are never returned here.
    /// </summary>
    public virtual async Task<List<T>> GetAccessibleResourcesAsync<T, TK>(UserDto user, AccessRuleResourceType resourceType, IEnumerable<T> resources, AccessRole role, CancellationToken cancellationToken)
        where T : IResource<TK, Guid> {
        // The input is turned into a list once, before the awaits, and filtered from that list at
        // the end.
        var resourcesList = resources.ToList();

        // The user's id is turned into a string so it can be compared with the policy rows' user
        // ids.
        var userInfo = await GetUserInfos(cancellationToken, user.Id.ToString());

        if (userInfo.IsEmpty())
            return [];

        var potentialRulesAndResources = await GetPotentialAccessRulesWithResources(resourceType, role, cancellationToken);

        var allowedResourceIdsList = new List<string>();
        foreach (var accessRule in potentialRulesAndResources) {
            if (!IsUserInAccessRule(accessRule.UserFilters, userInfo))
                continue;

            // Only accesses that carry every bit of the asked role add ids.
            var resourceAccesses = accessRule.ResourceAccesses.Where(x => x.Role.HasFlag(role));
            var resourcesAccess = resourceAccesses.ToList();
            foreach (var resourceAccess in resourcesAccess)
                switch (resourceAccess.AccessRuleResourceType) {
                    // Raw ids of these types are collected as they are, with no data set or
                    // hierarchy expansion.
                    case AccessRuleResourceType.OrgStructure:
                    case AccessRuleResourceType.Space_AnalyticHierarchy:
                    case AccessRuleResourceType.Space_Story:
                    case AccessRuleResourceType.Space_StoryStep:
                    case AccessRuleResourceType.Space_FormalizedDescription:
                    case AccessRuleResourceType.Space_Slider:
                    case AccessRuleResourceType.Space_Metric:
                        allowedResourceIdsList.Add(resourceAccess.ResourceId);
                        break;
                    // Any other type, such as Catalogs, throws when a matching rule has such an
                    // access with the role.
                    default:
                        // Case order has no effect in C#. Map still reaches its own case and
                        // adds nothing.
                        throw new ArgumentOutOfRangeException();
                    case AccessRuleResourceType.Map:
                        break;
                }
        }

        // A resource is kept when its id, as a string, equals a collected id exactly.
        // List.Contains makes this a linear scan per resource.
        return resourcesList
            .Where(resource => allowedResourceIdsList.Contains(resource.Id.ToString()))
            .ToList();
    }

    /// <summary>
    ///     Получает информацию о пользователях для полученных идентификаторов пользователей
    /// </summary>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <param name="userIds">Идентификаторы пользователя</param>
    protected Task<UserRoleGroupDto[]> GetUserInfos(CancellationToken cancellationToken, params string[] userIds) {
        // The id filter runs in the query. A user id with no rows gives an empty array, and the
        // params array lets callers pass one id.
        return accessPolicyService.CrateUserQuery()
            .Where(p => userIds.Contains(p.UserId))
            .ToArrayAsync(cancellationToken);
    }

    /// <summary>
    /// Loads every user row. This is used by the queries that go from one resource to many users.
    /// </summary>
    protected async Task<UserRoleGroupDto[]> GetAllUserInfos(CancellationToken cancellationToken) {
        return await accessPolicyService.CrateUserQuery().ToArrayAsync(cancellationToken);
    }

    /// <summary>
    /// Keeps every access of the type in each enabled rule that has one, whatever its role.
    /// </summary>
    protected async Task<IReadOnlyCollection<AccessRuleWithResourcesDto>> GetPotentialAccessRulesWithResources(AccessRuleResourceType resourceType, CancellationToken cancellationToken) {
        return await GenerateAccessRulesQuery(dbContext, resourceType)
            .Select(rule => new AccessRuleWithResourcesDto(rule.Id, rule.Name, rule.UserFilters, rule.ResourceAccesses
                .Where(res => res.AccessRuleResourceType == resourceType)
                .Select(res => new ResourceAccessesDto(res.ResourceId, res.Role, res.AccessRuleResourceType))
                .ToList()))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// A rule qualifies only if one access of the type has every bit of the role. Only such
    /// accesses are kept on it.
    /// </summary>
    protected async Task<IReadOnlyCollection<AccessRuleWithResourcesDto>> GetPotentialAccessRulesWithResources(AccessRuleResourceType resourceType, AccessRole role, CancellationToken cancellationToken) {
        return await GenerateAccessRulesQuery(dbContext, resourceType)
            .Where(p => p.ResourceAccesses.Any(res =>
                (AccessRuleResourceType)res.AccessRuleResourceType == resourceType
                && res.Role.HasFlag(role)
            ))
            .Select(rule => new AccessRuleWithResourcesDto(
                rule.Id, rule.Name, rule.UserFilters,
                rule.ResourceAccesses
                    .Where(res => (AccessRuleResourceType)res.AccessRuleResourceType == resourceType && res.Role.HasFlag(role))
                    .Select(res => new ResourceAccessesDto(res.ResourceId, res.Role, res.AccessRuleResourceType))
                    .ToList()
            ))
            .ToArrayAsync(cancellationToken);
    }

    /// <summary>
    /// The shared starting query for all rule loads: enabled rules that have at least one access of
    /// the given type.
    /// </summary>
    private static IQueryable<AccessRule> GenerateAccessRulesQuery(PSDatabaseContext dbContext, AccessRuleResourceType resourceType) {
        return dbContext.AccessRules.Where(rule => rule.Enable).Where(rule => rule.ResourceAccesses.Any(p => p.AccessRuleResourceType == resourceType)).AsQueryable();
    }

    /// <summary>
    /// Matches the resource id by exact string, with no hierarchy expansion.
    /// </summary>
    protected async Task<List<AccessRuleWithResourcesDto>> GetPotentialAccessRulesWithResourcesByResourceId(AccessRuleResourceType resourceType, string resourceId, CancellationToken cancellationToken) {
        return await GenerateAccessRulesQuery(dbContext, resourceType)
            .Where(p => p.ResourceAccesses.Any(res =>
                res.ResourceId == resourceId
                && (AccessRuleResourceType)res.AccessRuleResourceType == resourceType))
            .Select(rule => new AccessRuleWithResourcesDto(rule.Id, rule.Name, rule.UserFilters, rule.ResourceAccesses
                .Where(res => res.ResourceId == resourceId && (AccessRuleResourceType)res.AccessRuleResourceType == resourceType)
                .Select(res => new ResourceAccessesDto(res.ResourceId, res.Role, res.AccessRuleResourceType))
                .ToList()))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// A user matches when the filters keep at least one of the given info rows. No rows means no
    /// match.
    /// </summary>
    protected bool IsUserInAccessRule(List<PolicyFilter> userFilters, IEnumerable<UserRoleGroupDto> userInfo) {
        return accessPolicyService.ApplyFilters(userFilters, userInfo).Any();
    }

    /// <summary>
    /// Keeps users whose role, ORed over all matching rules and, for maps, over ancestor grants,
    /// contains every bit of role.
    /// </summary>
    public async Task<HashSet<string>> GetAccessibleUserIds(AccessRuleResourceType resourceType, AccessRole role, string resourceId, CancellationToken cancellationToken = default) {
        var users = await GetAllUserInfos(cancellationToken);
        var usersAccess = await GetAccessibleUserIds(users, resourceType, resourceId, cancellationToken);

        return usersAccess
            .Where(p => p.Value.Role.HasFlag(role))
            .Select(p => p.Key)
            .ToHashSet();
    }

    /// <summary>
    /// Same as above but limited to the given user ids. Ids without info rows are left out.
    /// </summary>
    public async Task<HashSet<string>> FilterAccessibleUserIds(string[] users, AccessRuleResourceType resourceType, AccessRole role, string resourceId, CancellationToken cancellationToken = default) {
        var userInfo = await GetUserInfos(cancellationToken, users);
        var accessInfos = await GetAccessibleUserIds(userInfo, resourceType, resourceId, cancellationToken);

        return accessInfos
            .Where(p => p.Value.Role.HasFlag(role))
            .Select(p => p.Key)
            .ToHashSet();
    }

    /// <summary>
    /// Returns each user's ORed role and the granting rules on resourceId, with nothing filtered by
    /// role.
    /// </summary>
    public async Task<Dictionary<string, AccessibleResourceInfoDto>> GetAccessibleResourceInfos(AccessRuleResourceType resourceType, string resourceId, CancellationToken cancellationToken = default) {
        var userInfo = await GetAllUserInfos(cancellationToken);
        return await GetAccessibleUserIds(userInfo, resourceType, resourceId, cancellationToken);
    }

    /// <summary>
    /// The DistinctBy removes the repeats that arise when one rule grants through several accesses.
    /// </summary>
    public async Task<IReadOnlyCollection<IdTitleDto<Guid>>> SearchAccessRulesByUserAndResource(string userId, AccessRuleResourceType resourceType, AccessRole minRole, string resourceId, CancellationToken cancellationToken = default) {
        var userInfo = await GetUserInfos(cancellationToken, userId);
        var accessInfos = await GetAccessibleUserIds(userInfo, resourceType, resourceId, cancellationToken);

        return accessInfos
            .Where(p => p.Key == userId && p.Value.Role.HasFlag(minRole))
            .SelectMany(p => p.Value.AccessRules)
            .DistinctBy(p => p.Id)
            .ToArray();
    }

    /// <summary>
    /// Checks each rule on its own, on the exact id only. Example: if one rule grants one flag and
    /// another rule grants a second flag, asking for both flags returns the user from the ORing
    /// method above but not from this one.
    /// </summary>
    public async Task<IEnumerable<string>> GetUserIdFromAccessRulesByResourceIdAndType(string resourceId, AccessRuleResourceType resourceType, AccessRole role, CancellationToken cancellationToken = default) {
        var rules = await GetPotentialAccessRulesWithResourcesByResourceId(resourceType, resourceId, cancellationToken);
        var users = await GetAllUserInfos(cancellationToken);
        return rules.Where(r => r.ResourceAccesses.Any(a => a.Role.HasFlag(role)))
            .SelectMany(r => accessPolicyService.ApplyFilters(r.UserFilters, users).Select(u => u.UserId))
            .ToHashSet();
    }

    /// <summary>
    /// Same result as GetAccessibleUserIds, typed as a plain sequence.
    /// </summary>
    public async Task<IEnumerable<string>> GetUserIdFromAccessResourcesByResourceIdAndType(string resourceId, AccessRuleResourceType resourceType, AccessRole role, CancellationToken cancellationToken = default) =>
        await GetAccessibleUserIds(resourceType, role, resourceId, cancellationToken);

    /// <summary>
    /// Only maps have a hierarchy here. Every other type gives an empty result without a query.
    /// </summary>
    public async Task<IEnumerable<string>> GetAccessibleUsersFromHierarchyByResourceIdAndType(string resourceId, AccessRuleResourceType resourceType, AccessRole role, CancellationToken cancellationToken = default) =>
        resourceType == AccessRuleResourceType.Map ? await GetAccessibleUserIds(resourceType, role, resourceId, cancellationToken) : [];

    /// <summary>
    /// Maps each user id to the OR of roles granted on resourceId and the rules that grant them.
    /// For Map, a grant on a map also covers maps below it.
    /// </summary>
    private async Task<Dictionary<string, AccessibleResourceInfoDto>> GetAccessibleUserIds(UserRoleGroupDto[] users, AccessRuleResourceType resourceType, string resourceId, CancellationToken cancellationToken = default) {
        // With no users nothing can match, so no rules are loaded.
        if (users.IsEmpty())
            return new Dictionary<string, AccessibleResourceInfoDto>();

        var result = new Dictionary<string, AccessibleResourceInfoDto>(users.Length);

        // All accesses of the type are loaded whatever their role, because callers filter on the
        // ORed role.
        var potentialRulesAndResources = await GetPotentialAccessRulesWithResources(resourceType, cancellationToken);

        var analyticHierarchy = new Dictionary<string, HashSet<string>>();
        var productHierarchy = new Dictionary<string, HashSet<string>>();

        // True only for Map, the one type that gets hierarchy expansion.
        var isSpaceResourceType = resourceType == AccessRuleResourceType.Map;

        if (isSpaceResourceType) {
            // Map resource ids must be GUIDs here. Guid.Parse throws FormatException otherwise.
            var allowedMapIds = potentialRulesAndResources
                .SelectMany(p => p.ResourceAccesses)
                .Where(p => p.AccessRuleResourceType == AccessRuleResourceType.Map)
                .Select(p => Guid.Parse(p.ResourceId))
                .Distinct()
                .ToArray();

            // Both hierarchy loads are skipped when no rule grants a map.
            if (allowedMapIds.NotEmpty()) {
                // Each dictionary maps a granted map id string to the id strings of the maps at or
                // below it.
                analyticHierarchy = await GetMapHierarchyIdsByAccessRules<AnalyticHierarchy>(allowedMapIds, cancellationToken);
                productHierarchy = await GetMapHierarchyIdsByAccessRules<ProductHierarchy>(allowedMapIds, cancellationToken);
            }
        }

        foreach (var p in potentialRulesAndResources) {
            // The filters are applied to all users at once, and the rule then counts for each user
            // it keeps.
            var conformUsers = accessPolicyService.ApplyFilters(p.UserFilters, users)
                .ToArray();

            if (conformUsers.IsEmpty())
                continue;

            var userIds = conformUsers.Select(x => x.UserId).ToArray();

            foreach (var access in p.ResourceAccesses) {
                // A direct grant is an exact string match with the asked id.
                var isEqual = access.ResourceId == resourceId;

                if (isSpaceResourceType && !isEqual) {
                    // The keys and set members come from Guid.ToString(), so an ancestor grant is
                    // found only when the stored id string has that same form. Example: a grant on
                    // a map at "1" covers an asked map at "1.4.9".
                    if (analyticHierarchy.TryGetValue(access.ResourceId, out var aHierarchy)) {
                        isEqual = aHierarchy.Contains(resourceId);
                    }

                    if (!isEqual && productHierarchy.TryGetValue(access.ResourceId, out var pHierarchy)) {
                        isEqual = pHierarchy.Contains(resourceId);
                    }
                }

                if (isEqual) {
                    // The first grant creates a user's entry. Later grants OR in the role and
                    // append the rule, so a rule can be listed more than once.
                    foreach (var userId in userIds) {
                        if (!result.TryGetValue(userId, out var exists)) {
                            result.Add(userId, new AccessibleResourceInfoDto(access.Role, [
                                new IdTitleDto<Guid>(p.RuleId, p.RuleName)
                            ]));
                        } else {
                            result[userId] = new AccessibleResourceInfoDto(
                                exists.Role | access.Role,
                                [.. exists.AccessRules, new IdTitleDto<Guid>(p.RuleId, p.RuleName)]);
                        }
                    }
                }
            }
        }

        // Users that no rule reached have no entry.
        return result;
    }

    /// <summary>
    /// Builds, for each granted map, the set of maps at or below it in the hierarchy T, using two
    /// queries.
    /// </summary>
    private async Task<Dictionary<string, HashSet<string>>> GetMapHierarchyIdsByAccessRules<T>(IReadOnlyCollection<Guid> mapIds, CancellationToken cancellationToken)
        where T : BaseHierarchy {
        // Loads the path rows of the granted maps.
        var parents = await dbContext.Set<T>()
            .Where(p => mapIds.Contains(p.MapId))
            .Select(p => new { p.MapId, p.Path })
            .ToArrayAsync(cancellationToken);

        var parentPaths = parents
            .Select(p => p.Path)
            .ToArray();

        // Loads every row that IsAncestorOf accepts for some granted path. The exact per-map match
        // is then redone in memory.
        var relations = (await dbContext.Set<T>()
                .Where(p => parentPaths.Any(mp => mp.IsAncestorOf(p.Path)))
                .Select(p => new { p.Path, p.MapId })
                .ToArrayAsync(cancellationToken))
            .ToArray();

        var result = new Dictionary<string, HashSet<string>>();
        foreach (var parent in parents) {
            // A map with several rows keeps only the subtree of its first row, because later rows
            // are skipped here.
            if (result.ContainsKey(parent.MapId.ToString()))
                continue;

            // Example: the parent "5" collects the map ids at "5", "5.1" and "5.1.3", but not the
            // one at "51".
            var rules = relations
                .Where(p => IsPathAtOrBelow(p.Path.ToString(), parent.Path.ToString()))
                .Select(p => p.MapId.ToString()).ToHashSet();

            result.Add(parent.MapId.ToString(), rules);
        }

        return result;
    }
}

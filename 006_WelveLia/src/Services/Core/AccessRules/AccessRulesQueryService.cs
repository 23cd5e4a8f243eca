/*
 * Builds the read side of access-rule administration. It produces three things: the catalogue of
 * permissions and resources a rule can grant, the list of stored rules with per-type access
 * counts, and a single rule shaped for editing. GetStructure walks the permission keys and
 * resource types supplied by the naming service and groups them under localized module titles. For
 * each resource type it either lists concrete resources through GetResourceInfo or, for the map
 * type, builds analytic and product trees through BuildMapHierarchyNodes. Resources are read from
 * the unit-of-work repositories, the main database context and the AI database context. GetById
 * drops accesses whose target no longer exists by calling the static CheckResourceExist, which
 * receives its data sources as arguments instead of reading the instance fields.
 */
using System.Linq.Expressions;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using Ardalis.Specification;
using WelveLia.Application.DTOs.Common;
using WelveLia.Application.DTOs.ProcessModeling;
using WelveLia.Application.DTOs.ProcessModeling.NodesMap;
using WelveLia.Application.DTOs.ProcessModeling.Security;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.Repositories.Specifications.SecurityRules;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using QLicenseCore;

namespace WelveLia.Services.Core.AccessRules;

public class AccessRulesQueryService : IAccessRulesQueryService
{
   /// <summary>
   /// Identifier of the analytic-tree subgroup returned for the map resource type; it must differ
   /// from the product key below, since the two subgroups are told apart only by these keys.
   /// </summary>
   private static readonly string ANALYTIC_HIERARCHY_KEY = "analytic-hierarchy";
   private static readonly string PRODUCT_HIERARCHY_KEY = "product-hierarchy";
   private IStringLocalizer<SharedResource> _localizer;
   /// <summary>
   /// Main database context. It is queried directly for task recorders, automation candidates and
   /// the two map hierarchy tables, and it is also handed to CheckResourceExist.
   /// </summary>
   private PSDatabaseContext _dbContext;
   /// <summary>
   /// Second database context, read here only for business processes, both when listing them and
   /// when checking that one exists.
   /// </summary>
   private AiDbContext _aiDbContext;
   private readonly ILogger<AccessRulesQueryService> _logger;
   /// <summary>
   /// Supplies the repositories for access rules, data sets, property templates, task recorder
   /// projects and task record series.
   /// </summary>
   private readonly IUnitOfWork _unitOfWork;
   /// <summary>
   /// Source of every key, display name and display order used to build titles and ordering in this
   /// class.
   /// </summary>
   private readonly IAccessRuleNamingService _accessRuleNamingService;

   public AccessRulesQueryService(
      ILogger<AccessRulesQueryService> logger,
      IUnitOfWork unitOfWork,
      IAccessRuleNamingService accessRuleNamingService,
      IStringLocalizer<SharedResource> localizer,
      PSDatabaseContext dbContext,
      AiDbContext aiDbContext)
   {
      _localizer = localizer;
      _dbContext = dbContext;
      _aiDbContext = aiDbContext;
      _logger = logger;
      _unitOfWork = unitOfWork;
      _accessRuleNamingService = accessRuleNamingService;
   }

   /// <summary>
   /// Builds the editor catalogue in two passes, permissions first and resources second. Within a
   /// module, items keep the order the naming service returns them in. Modules are then sorted by
   /// display order, and because OrderBy is stable, modules with equal orders keep their insertion
   /// order.
   /// </summary>
   public async Task<AccessRuleStructureViewModel> GetStructure(CancellationToken cancellationToken)
   {
      // Pairs whose Key is a permission key; the Value is passed unchanged to the view model
      // below.
      var modulePermissionKeys = _accessRuleNamingService.GetAllPermissionKeys();
      var securityRulesStructure = new AccessRuleStructureViewModel();

      foreach (var permissionToModuleKey in modulePermissionKeys)
      {
         var moduleNamePermissionKey = _accessRuleNamingService.GetPermissionModuleNameByPermissionKey(permissionToModuleKey.Key); //Получение сущности модуля по ключу.
         var moduleDisplayName = _accessRuleNamingService.GetUnitDisplayName(moduleNamePermissionKey);
         // Only the first key seen for a module decides its DisplayOrder, because later keys of
         // the same module are merged into the existing entry and their order is ignored.
         var displayOrder = _accessRuleNamingService.GetModuleDisplayOrder(moduleNamePermissionKey);
         var permissionKeyItem = new PermissionKeyWithDisplayNameViewModel(
                                                                           permissionToModuleKey.Value,
                                                                           permissionToModuleKey.Key,
                                                                           AccessRulesConstants.GetRequiredPermissionKeys(permissionToModuleKey.Key)
                                                                          );
         // Проверка, существует ли модуль с данным Title в списке
         if (securityRulesStructure.ModulePermissions.Any(x => x.Title == moduleDisplayName))
         {
            // Если модуль найден, получаем его и добавляем permissionKeyItem
            var existingModule = securityRulesStructure.ModulePermissions.FirstOrDefault(x => x.Title == moduleDisplayName);
            // Cannot be null, because the Any check above has just found a module with this title.
            existingModule.Permissions.Add(permissionKeyItem);
         }
         else
         {
            // Если модуль не найден, создаем новый ModulePermissionsViewModel и добавляем его в список
            var modulePermissionViewModel = new ModulePermissionsViewModel(displayOrder, moduleDisplayName, new List<PermissionKeyWithDisplayNameViewModel>() { permissionKeyItem });
            securityRulesStructure.ModulePermissions.Add(modulePermissionViewModel);
         }
      }

      var resourcesAndParentModules = _accessRuleNamingService.GetAllResourceTypesWithParentModuleNames();
      // Flags per resource type telling whether it is shown as a tree (true) or as a flat list
      // (false).
      var resourceHierarchy = GetResourceTypesHierarchyInfo();

      foreach (var resourceAndParentUnit in resourcesAndParentModules)
      {
         var parentModuleDisplayName = _accessRuleNamingService.GetUnitDisplayName(resourceAndParentUnit.Value);
         var resourceDisplayName = _accessRuleNamingService.GetUnitDisplayName(resourceAndParentUnit.Key.GetEnumDescriptionOrName());
         var displayOrder = _accessRuleNamingService.GetModuleDisplayOrder(resourceAndParentUnit.Value);

         // A resource type missing from the flags dictionary is skipped entirely, so a new
         // resource type only appears here once it is added to GetResourceTypesHierarchyInfo().
         if (!resourceHierarchy.TryGetValue(resourceAndParentUnit.Key, out var _hasHierarchy))
            continue;

            // Hierarchical types get one entry each, titled with the parent module name; unlike
            // flat resources, they are not merged with other types of the same module.
            if (_hasHierarchy)
            {
               var moduleResourceHierarchy = new ModuleResourceHierarchyViewModel(displayOrder, parentModuleDisplayName, resourceAndParentUnit.Key, await GetResourceTypesHierarchyInfo(resourceAndParentUnit.Key, cancellationToken));
               securityRulesStructure.ModuleResourcesHierarchy.Add(moduleResourceHierarchy);
            }
         else
         {
            // Flat resources are grouped by the parent module's display title, using the same
            // merging rule as permissions. The first resource type seen for a module sets the
            // group's display order.
            if (securityRulesStructure.ModuleResources.Any(x => x.Title == parentModuleDisplayName))
            {
               var existingResourceModule = securityRulesStructure.ModuleResources.FirstOrDefault(x => x.Title == parentModuleDisplayName);
               // Each flat resource type triggers its own database query through GetResourceInfo,
               // run one after another.
               existingResourceModule.Resources.Add(new ResourceWithDisplayNameViewModel(resourceAndParentUnit.Key, resourceDisplayName, await GetResourceInfo(resourceAndParentUnit.Key, cancellationToken)));
            }
            else
            {
                // Если ресурс не найден, создаем новый Resource и добавляем его в список
               var moduleResourceViewModel = new ModuleResourceViewModel(displayOrder, parentModuleDisplayName, new List<ResourceWithDisplayNameViewModel>() { new ResourceWithDisplayNameViewModel(resourceAndParentUnit.Key, resourceDisplayName, await GetResourceInfo(resourceAndParentUnit.Key, cancellationToken)) });
               securityRulesStructure.ModuleResources.Add(moduleResourceViewModel);
            }
         }
      }
      
      // Sorting happens only after both loops, so the insertion order above affects only ties in
      // DisplayOrder.
      securityRulesStructure.ModuleResourcesHierarchy = securityRulesStructure.ModuleResourcesHierarchy.OrderBy(x => x.DisplayOrder).ToList();
      securityRulesStructure.ModulePermissions = securityRulesStructure.ModulePermissions.OrderBy(x => x.DisplayOrder).ToList();
      securityRulesStructure.ModuleResources = securityRulesStructure.ModuleResources.OrderBy(x => x.DisplayOrder).ToList();
      
      return securityRulesStructure;
   }

   /// <summary>
   /// Получение все списока правил.
   /// </summary>
   /// <returns></returns>
   public async Task<List<AccessRulesInfoDto>> GetList(CancellationToken cancellationToken)
   {
      // The loop below reads both the Permissions and ResourceAccesses collections of every
      // returned rule.
      var spec = new AccessRuleSpec().WithPermissionsAndResourceAccesses();
      var accessRules = await _unitOfWork.AccessRules.ListBySpecAsync(spec, cancellationToken);
      var result = new List<AccessRulesInfoDto>();

      foreach (var rule in accessRules)
      {
         // The first list counts, per resource type, the accesses that allow reading (every role
         // includes the Reader flag), the second those whose role includes the Editor flag. Type
         // names are localized display names, not enum values.
         var statistic = new ResourceStatistics(
                                                rule.ResourceAccesses.Where(p => p.Role.HasFlag(AccessRole.Reader))
                                                    .GroupBy(x => x.AccessRuleResourceType)
                                                    .Select(x => new AccessAllowedResourceStatistics(_accessRuleNamingService.GetUnitDisplayName(x.Key.GetEnumDescriptionOrName()),
                                                                                                     x.Count()))
                                                    .ToList(),
                                                rule.ResourceAccesses.Where(p => p.Role.HasFlag(AccessRole.Editor))
                                                    .GroupBy(x => x.AccessRuleResourceType)
                                                    .Select(x => new AccessAllowedResourceStatistics(_accessRuleNamingService.GetUnitDisplayName(x.Key.GetEnumDescriptionOrName()), x.Count()))
                                                    .ToList());

         // Unlike GetById, permissions are returned here as display names rather than raw keys,
         // and resource accesses are returned only as counts.
         var viewModel = new AccessRulesInfoDto(rule.Id,
                                                rule.Enable,
                                                rule.Name,
                                                rule.Description,
                                                rule.DateCreated,
                                                rule.UserFilters,
                                                rule.Permissions.Select(x => _accessRuleNamingService.GetPermissionKeyDisplayNameByPermissionKey(x.PermissionKey)).ToList(),
                                                statistic);

         result.Add(viewModel);
      }

      // Newest rules come first. The sort runs on the built DTOs, so equal creation dates keep the
      // order in which the repository returned the rules.
      return result.OrderByDescending(x => x.CreatedDate).ToList();
   }

   /// <summary>
   /// Получение правила для редактирования по идентификатору.
   /// </summary>
   /// <param name="id"></param>
   /// <returns></returns>
   /// <exception cref="NotFoundException"></exception>
   public async Task<AccessRuleDto> GetById(Guid id, CancellationToken cancellationToken)
   {
      // Filters by id and loads the same related collections as GetList.
      var spec = new AccessRuleSpec().WithWhere(x => x.Id == id)
                                     .WithPermissionsAndResourceAccesses();
      _logger.LogInformation("Получение правила безопасности по id: '{id}'", id);
      var existingSecurityRule = await _unitOfWork.AccessRules.GetBySpecAsync(spec, cancellationToken)
                                 ?? throw new NotFoundException("Access rule not found");
      var resourceAccesses = new List<CreateAccessRuleResourceDto>();

      foreach (var resourceAccess in existingSecurityRule.ResourceAccesses)
      {
         // One existence check runs per access, awaited in sequence. For a rule with 20 accesses,
         // that means up to 20 database round trips.
         var resourceExist = await CheckResourceExist(_unitOfWork, _dbContext, _aiDbContext, resourceAccess.AccessRuleResourceType, resourceAccess.ResourceId, cancellationToken);
         
         // Accesses whose resource was deleted, or whose stored id no longer parses for its type,
         // are left out. The returned rule can therefore hold fewer accesses than are stored, and
         // saving the edited rule would not bring them back.
         if (resourceExist)
         {
            resourceAccesses.Add(new CreateAccessRuleResourceDto(resourceAccess.AccessRuleResourceType, resourceAccess.Role, resourceAccess.ResourceId));
         }
      }
      
      // Returns permission keys, not display names, because the result feeds the edit form. The
      // rule id and creation date are not included.
      return new AccessRuleDto(
                               existingSecurityRule.Enable,
                               existingSecurityRule.Name,
                               existingSecurityRule.UserFilters,
                               existingSecurityRule.Permissions.Select(x => x.PermissionKey).ToList(),
                               resourceAccesses, existingSecurityRule.Description);
   }

   /// <summary>
   /// Lists the selectable resources of one flat resource type as id and title strings, with ids
   /// converted to text. Each case picks its own data source, filter and sort order.
   /// </summary>
   private async Task<List<ResourceInfo>> GetResourceInfo(AccessRuleResourceType resourceType,
                                                          CancellationToken cancellationToken)
   {
      List<ResourceInfo> result;

      switch (resourceType)
      {
         case AccessRuleResourceType.DataSet:
         {
            // Only data sets whose OrgStructure is null are offered. The result keeps the order in
            // which the repository returns them.
            var dataSets = await _unitOfWork.DataSets.GetAllIdsTitlesAsync<Guid>(x => x.Id, x => x.Name,
                                                                                 cancellationToken,
                                                                                 x => x.OrgStructure == null);
            result = dataSets.Select(x => new ResourceInfo(x.Id.ToString(), x.Title)).ToList();
            break;
         }
         case AccessRuleResourceType.PropertyTemplate:
         {
            // Property templates use integer ids and their DisplayName as the title. No sort is
            // applied here.
            var order = await _unitOfWork.PropertyTemplates
                                         .GetAllIdsTitlesAsync<int>(x => x.Id, x => x.DisplayName, cancellationToken);

            result = order.Select(x => new ResourceInfo
                                  (
                                   x.Id.ToString(),
                                   x.Title
                                  ))
                          .ToList();

            break;
         }
         case AccessRuleResourceType.TaskRecorderProject:
         {
            var projects = await _unitOfWork.TaskRecorderProjects
                                            .GetAllIdsTitlesAsync(x => x.Id,
                                                                  x => x.Name, cancellationToken);

            // Sorted by title with the default string comparer, which is culture-sensitive, unlike
            // the ordinal sorts used for departments and automation candidates.
            result = projects.Select(x => new ResourceInfo(x.Id.ToString(), x.Title))
                             .OrderBy(x => x.Title)
                             .ToList();
            break;
         }
         case AccessRuleResourceType.TaskRecordSeries:
         {
            var order = await _unitOfWork.TaskRecordSeries
                                         .GetAllIdsTitlesAsync(x => x.Id, x => x.Title,
                                                               cancellationToken);

            result = order.Select(x => new ResourceInfo(x.Id.ToString(), x.Title))
                          .OrderBy(x => x.Title)
                          .ToList();
            break;
         }
         case AccessRuleResourceType.BusinessProcesses:
         {
            // IgnoreQueryFilters makes rows that any global query filter on this set would hide
            // appear in the list as well. AsNoTracking suits this read-only projection.
            var businessProcesses = await _aiDbContext.BusinessProcesses
                                                     .IgnoreQueryFilters()
                                                     .AsNoTracking()
                                                     .Select(businessProcess => new
                                                      {
                                                         Id = businessProcess.Id,
                                                         Name = businessProcess.Name
                                                      })
                                                     .ToListAsync(cancellationToken);

            result = businessProcesses
                     .Select(businessProcess => new ResourceInfo(
                                                                 businessProcess.Id.ToString(),
                                                                 businessProcess.Name))
                     .OrderBy(resource => resource.Title)
                     .ToList();
            break;
         }
         case AccessRuleResourceType.Departments:
         {
            // Departments are not their own table. They are the distinct non-empty Department
            // values found on task recorders, and each department name serves as both id and
            // title.
            var departments = await _dbContext.TaskRecorders
                                               .AsNoTracking()
                                               .Where(x => x.Department != null && x.Department != "")
                                               .Select(x=> x.Department!)
                                               .Distinct()
                                               .ToListAsync(cancellationToken);

            // Ordinal order is case-sensitive, so "Zeta" sorts before "alpha".
            var resources = departments.OrderBy(d => d, StringComparer.Ordinal)
                                       .Select(d => new ResourceInfo(d, d))
                                       .ToList();

            // Добавляем элемент из локалайзера в начало списка
            resources.Insert(0, new ResourceInfo("NO_DEPARTMENT", _localizer["TaskMiningNoDepartment"]));

            result = resources;
            
            break;
         }
         case AccessRuleResourceType.AutomationCandidates:
         {
            // Soft-deleted candidates, those with DeletedOn set, are excluded. CheckResourceExist
            // applies the same filter.
            var automationCandidate = await _dbContext.AutomationCandidates
                                                       .AsNoTracking()
                                                       .Where(x=>x.DeletedOn == null)
                                                       .Select(x => new { Id = x.Id.ToString(), Name = x.Name })
                                                       .ToListAsync(cancellationToken);
            
            result = automationCandidate.OrderBy(x => x.Name, StringComparer.Ordinal)
                                        .Select(x => new ResourceInfo(x.Id, x.Name))
                                        .ToList();
            
            break;
         }
         // Any other type yields an empty list. That includes Map, which GetStructure sends to the
         // hierarchy path instead.
         default:
         {
            result = new List<ResourceInfo>();
            break;
         }
      }

      return result;
   }

   /// <summary>
   /// Returns the subgroups shown under a hierarchical resource type. Map is the only type with
   /// subgroups; any other type gets an empty collection.
   /// </summary>
   private async Task<IReadOnlyCollection<ModuleResourceHierarchySubDto>> GetResourceTypesHierarchyInfo(AccessRuleResourceType resourceType, CancellationToken cancellationToken)
   {
      switch (resourceType)
      {
         // Only the map type has subgroups. 10 and 20 set the analytic tree
         // before the product tree, and the keys identify each subgroup.
         case AccessRuleResourceType.Map:
         {
            // The two trees are built one after another. Each one loads its whole hierarchy table.
            var analyticHierarchies = await BuildMapHierarchyResource<AnalyticHierarchy>(cancellationToken);
            var productHierarchies = await BuildMapHierarchyResource<ProductHierarchy>(cancellationToken);
            
            return [
               new ModuleResourceHierarchySubDto(10, _localizer["AnalyticTreeSubGroup"], ANALYTIC_HIERARCHY_KEY, analyticHierarchies),
               new ModuleResourceHierarchySubDto(20, _localizer["ProductTreeSubGroup"], PRODUCT_HIERARCHY_KEY, productHierarchies)
            ];
         }
         default:
            return [];
      }
   }

   /// <summary>
   /// Loads every row of one hierarchy table without change tracking, then turns the rows into a
   /// tree of nodes.
   /// </summary>
   private async Task<IReadOnlyCollection<MapTreeNode>> BuildMapHierarchyResource<T>(CancellationToken cancellationToken) where T : BaseHierarchy 
   {
      var hierarchies = await _dbContext.Set<T>().AsNoTracking().ToArrayAsync(cancellationToken);
      return BuildMapHierarchyNodes(hierarchies);
   }

   /// <summary>
   /// Builds a forest of nodes from flat hierarchy rows. Each node carries its MapId, a title
   /// prefixed with its computed process number, and a flag on top-level nodes. The work runs in
   /// two passes: the first creates a node for every path, and the second links every node to its
   /// parent in process-number order.
   /// </summary>
   internal static IReadOnlyCollection<MapTreeNode> BuildMapHierarchyNodes<T>(IReadOnlyCollection<T> hierarchies) where T : BaseHierarchy
   {
      // Ordinal sorting by path puts each parent before its descendants, because a prefix sorts
      // ahead of any longer string that starts with it. For example, "1" sorts before "1.2", and
      // "1.2" before "1.2.3".
      hierarchies = [.. hierarchies.OrderBy(p => p.Path.ToString(), StringComparer.Ordinal)];

      // ToDictionary throws when two rows share a MapId. The path lookup below throws in the same
      // way on duplicate paths.
      var mapLevels = hierarchies.ToDictionary(k => k.MapId, p => p.Level);
      var mapIdentifiers = hierarchies.ToDictionary(k => k.MapId, p => p.Identifier);
      // The auto identifiers and the two dictionaries above are inputs to ComputeProcessNumber and
      // are built once for the whole set.
      var mapIdAutoIdentifierNodes = TreeQueryService.ComputeAutoIdentifiers(hierarchies);
      var hierarchyLookup = hierarchies.ToDictionary(k => k.Path.ToString(), p => p);

      var nodeLookup = new Dictionary<string, MapTreeNode>();

      // Сначала создаем все узлы, чтобы обеспечить правильный порядок дочерних элементов
      var processNumberByPath = new Dictionary<string, string>(StringComparer.Ordinal);
      var rootNodes = new List<MapTreeNode>();
      foreach (var hierarchy in hierarchies)
      {
         var path = hierarchy.Path.ToString();

         if (!nodeLookup.ContainsKey(path))
         {
            // An empty or whitespace result means the node has no number.
            var processNumber = TreeQueryService.ComputeProcessNumber(hierarchy.Path, hierarchy.Level, mapLevels, mapIdentifiers, mapIdAutoIdentifierNodes);
            processNumberByPath[path] = processNumber;
            // With process number "2.1" and title "Sales", the title becomes "2.1. Sales". Without
            // a number, the title is used as is and may be null.
            var nodeTitle = !string.IsNullOrWhiteSpace(processNumber)
                            ? $"{processNumber}. {hierarchy.Title ?? string.Empty}"
                            : hierarchy.Title;
            nodeLookup[path] = new MapTreeNode(hierarchy.MapId, nodeTitle, false, new List<MapTreeNode>());
         }
      }

      // Сортируем иерархии в соответствии с итоговым номером процесса
      var sortedHierarchies = hierarchies.OrderBy(hierarchy => processNumberByPath.GetValueOrDefault(hierarchy.Path.ToString(), string.Empty),ProcessNumberComparer.Comparer);

      // Теперь устанавливаем связи между родителями и потомками
      foreach (var hierarchy in sortedHierarchies)
      {
         var path = hierarchy.Path.ToString();
         // Paths are treated as dot-separated segments, and empty segments are dropped. "a.b.c"
         // gives three segments, and its parent is "a.b".
         var splitPath = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
         var node = nodeLookup[path];

         // A single-segment path is a root. It is marked as a space only when its Level is 1.
         if (splitPath.Length <= 1)
         {
            // The with expression copies the record but shares its Children list reference.
            // Children linked to this path earlier or later all land in the same list, and the
            // lookup is updated so the stored node carries the flag.
            var updatedPath = node with { IsSpace = hierarchy.Level == 1 };
            nodeLookup[path] = updatedPath;
            rootNodes.Add(updatedPath);
         }
         else
         {
            // Получаем родительский путь, объединяя все части кроме последней
            var parentPath = string.Join('.', splitPath.Take(splitPath.Length - 1));

            // The parent is looked up among the loaded rows. If the row exists, the first pass
            // created a node for it, so the indexer below cannot fail.
            if (hierarchyLookup.ContainsKey(parentPath))
            {
               // Убеждаемся, что родительский узел существует и добавляем текущий узел в его дочерние
               var parentNode = nodeLookup[parentPath];
               parentNode.Children.Add(node);
            }
            else
            {
               // Если родительский узел не найден (например, в случае неполного дерева), добавляем узел в корневые
               rootNodes.Add(node);
            }
         }
      }

      return rootNodes;
   }
   
   /// <summary>
   /// The order of entries here has no effect, since GetStructure only looks up values by key.
   /// Every type listed with false must also be handled in GetResourceInfo, or it is shown with an
   /// empty resource list.
   /// </summary>
   private static Dictionary<AccessRuleResourceType, bool> GetResourceTypesHierarchyInfo()
   {
      return new Dictionary<AccessRuleResourceType, bool>
      {
         [AccessRuleResourceType.DataSet] = false,
         [AccessRuleResourceType.PropertyTemplate] = false,
         [AccessRuleResourceType.Map] = true,
         [AccessRuleResourceType.TaskRecorderProject] = false,
         [AccessRuleResourceType.TaskRecordSeries] = false,
         [AccessRuleResourceType.Departments] = false,
         [AccessRuleResourceType.BusinessProcesses] = false,
         [AccessRuleResourceType.AutomationCandidates] = false
      };
   }

   /// <summary>
   /// Проверка существует ли ресурс
   /// </summary>
   /// <param name="resourceType"></param>
   /// <param name="id"></param>
   /// <returns></returns>
   public static async Task<bool> CheckResourceExist(IUnitOfWork unitOfWork,PSDatabaseContext dbContext, AiDbContext aiDbContext, AccessRuleResourceType resourceType, string id, CancellationToken cancellationToken)
   {
      // A null or empty id never matches any resource, whatever its type.
      if (string.IsNullOrEmpty(id))
         return false;

      switch (resourceType)
      {
         case AccessRuleResourceType.DataSet:
         {
            if (!Guid.TryParse(id, out var guidValue))
               return false;

            return await unitOfWork.DataSets.AnyAsync(x => x.Id == guidValue, cancellationToken);
         }
         case AccessRuleResourceType.PropertyTemplate:
         {
            // Property templates and task record series use integer keys, so a GUID-shaped id is
            // rejected here without a query.
            if (!int.TryParse(id, out var intValue))
               return false;

            return await unitOfWork.PropertyTemplates.AnyAsync(x => x.Id == intValue, cancellationToken);
         }
         case AccessRuleResourceType.Map:
         {
            // The analytic table is checked first, and the product table is queried only when the
            // analytic check finds nothing. A map counts as existing if it appears in either
            // hierarchy.
            return Guid.TryParse(id, out var guidValue) &&
                   (await dbContext.AnalyticHierarchies.AnyAsync(x => x.MapId == guidValue, cancellationToken)
                    || await dbContext.ProductHierarchies.AnyAsync(x => x.MapId == guidValue, cancellationToken));
         }
         case AccessRuleResourceType.TaskRecorderProject:
         {
            if (!Guid.TryParse(id, out var guidValue))
               return false;

            return await unitOfWork.TaskRecorderProjects.AnyAsync(x => x.Id == guidValue, cancellationToken);
         }
         case AccessRuleResourceType.TaskRecordSeries:
         {
            if (!int.TryParse(id, out var intValue))
               return false;

            return await unitOfWork.TaskRecordSeries.AnyAsync(x => x.Id == intValue, cancellationToken);
         }
         case AccessRuleResourceType.BusinessProcesses:
         {
            if (!Guid.TryParse(id, out var guidValue))
               return false;

            // Like the listing, the check ignores global query filters, so a business process
            // those filters would hide still counts as existing.
            return await aiDbContext.BusinessProcesses
                                    .IgnoreQueryFilters()
                                    .AnyAsync(businessProcess => businessProcess.Id == guidValue, cancellationToken);
         }
         case AccessRuleResourceType.Departments:
         {
            // The sentinel literal added at the top of the department list is always accepted. Any
            // other value must match a recorder's Department exactly.
            if (id == "NO_DEPARTMENT")
               return true;
            
            return await dbContext.TaskRecorders.AsNoTracking().AnyAsync(x => x.Department == id, cancellationToken);
         }
         case AccessRuleResourceType.AutomationCandidates:
         {
            if (!Guid.TryParse(id, out var candidateId))
               return false;

            // The id must match a candidate that is not soft-deleted, so a candidate deleted after
            // the rule was saved is dropped by GetById.
            return await dbContext.AutomationCandidates.AsNoTracking()
                                  .AnyAsync(x => x.Id == candidateId && x.DeletedOn == null, cancellationToken);
         }
         // Resource types without a case, the ones GetResourceInfo also does not list, are always
         // reported as missing.
         default:
         {
            return false;
         }
      }
   }
}

/*
 * Serves the read side of data sets: their structures, paged rows, tags, record dependencies,
 * related org-structure records, employee assignments and org-structure or catalog trees. Most
 * methods load the data set or the organizational structure, turn request data into filter, sort,
 * join and subquery specifications, and hand them to the table-management service, which runs the
 * queries; this class then applies access flags and maps rows to DTOs. Name refreshes follow one
 * batch pattern: each selection gets a fresh Guid key, the whole batch goes to
 * RefreshOrgStructNamesAsync, and the results are read back by those keys. Regular tables are
 * checked against per-resource access rules, while org-structure data sets use the
 * business-structure view and edit permission keys. The database context is queried directly only
 * for small lookups: property templates, names, object sources, base types and space titles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mapster;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.DTOs.Core.Permission;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Application.Enums.DataSet;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Exceptions.Concrete;
using WelveLia.Application.Extensions.DataSet;
using WelveLia.Application.Extensions.OrgStructure;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Application.Mappings.DataSets;
using WelveLia.Application.Specifications.DataSet;
using WelveLia.Common.Extensions;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using CatalogPropertyDto = WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs.CatalogPropertyDto;
using DataSetFieldDto = WelveLia.Application.DTOs.DataSets.DataSetFieldDto;
using WelveLia.Extensions;
using LTreeExtensions = WelveLia.Domain.Common.Extensions.LTreeExtensions;
using OrgStructureDto = WelveLia.Application.DTOs.DataSets.OrgStructureDto;
using TreePropertyDto = WelveLia.Application.DTOs.DataSets.TreePropertyDto;

namespace WelveLia.Services.DataSets;

public partial class DataSetQueryFacade : IDataSetQueryFacade
{
    /// <summary>
    /// Built once per type from the edit key constant. GetPermissions results are compared to it by
    /// plain string equality, so this value must match exactly what the access service returns.
    /// </summary>
    private static readonly string PermissionToEditBusinessStructure =
        WelveLia.Shared.Constants.PermissionKeysHelper.GenerateKey(
            Shared.Constants.AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsEditKey);

    /// <summary>
    /// GetDatasetStructureAsync requires this key before it returns the structure of a data set
    /// that belongs to an org structure.
    /// </summary>
    private static readonly string PermissionToViewBusinessStructure =
        WelveLia.Shared.Constants.PermissionKeysHelper.GenerateKey(
            Shared.Constants.AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsViewKey);

    private readonly IDataSetService _dataSetService;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IOrgStructureService _orgStructureService;
    private readonly IMapper _mapper;
    private readonly ITableManagementService _tableManagementService;
    private readonly IAccessEvaluationService _accessEvaluationService;
    /// <summary>
    /// Used directly for property templates, name checks, object sources, base types and analytic
    /// hierarchy titles; everything else goes through the injected services.
    /// </summary>
    private readonly PSDatabaseContext _db;
    /// <summary>
    /// Upper bound on the number of employee keys in one In filter. For example, 12,000 distinct
    /// keys become chunks of 5000, 5000 and 2000, which means three GetDataAsync calls.
    /// </summary>
    private const int EmployeePkChunkSize = 5000;

    /// <summary>
    /// Builds one request per catalog property and sends them all to the table-management service
    /// in a single call, so one query batch serves every property. The returned dictionary comes
    /// from that service as is; RefreshCatalogValuesForValuesAsync reads it by the PropertyId it
    /// put into the request.
    /// </summary>
    public async Task<Dictionary<Guid, List<CatalogPropertyDto>>> GetCatalogPropertiesAsync(
        List<CatalogPropertyWithPropertyMetaData> catalogPropertiesDto, List<PropertyTemplate> propertyTemplates,
        CancellationToken cToken)
    {
        // Empty input returns a new empty dictionary and never reaches the service.
        if (catalogPropertiesDto.Count == 0)
        {
            return new Dictionary<Guid, List<CatalogPropertyDto>>();
        }

        var requestItems = new List<CatalogPropertyRequestDto2>();

        // ToDictionary throws ArgumentException if two templates share an Id, so the template list
        // must hold distinct ids.
        var propertyTemplatesById = propertyTemplates.ToDictionary(x => x.Id);

        foreach (var catalogPropertyDto in catalogPropertiesDto)
        {
            // A property with no values adds no request.
            if (catalogPropertyDto.CatalogPropertyDtos.Count != 0)
            {
                // Only the first value's DataSetId is used for the whole property. If the first
                // value is null or has no DataSetId, the property is skipped even when later
                // values carry one.
                var catalogDataSetId = catalogPropertyDto.CatalogPropertyDtos.FirstOrDefault()?.DataSetId;
                if (catalogDataSetId is null)
                {
                    continue;
                }

                // Null entries and entries with a null RowId are dropped, and the ids are boxed to
                // object for the request. For example, RowIds "a", null, "b" give ["a", "b"].
                var recordIds = catalogPropertyDto.CatalogPropertyDtos
                    .Where(x => x?.RowId is not null)
                    .Select(x => (object)x.RowId!)
                    .ToArray();

                // A property whose template is unknown, or whose template is not linked to a data
                // set, is skipped rather than failing the batch.
                var propertyTemplate = propertyTemplatesById.TryGetValue(catalogPropertyDto.PropertyTemplateId, out var found) ? found : null;
                if (propertyTemplate?.DataSetPropertyTemplate == null)
                {
                    continue;
                }

                // The catalog data set must have a field flagged IsMain. Its id tells the service
                // which column supplies the display value.
                var catalogMainFieldId = propertyTemplate.DataSetPropertyTemplate.DataSet.Fields
                    .FirstOrDefault(x => x.IsMain)!
                    .Id;
                var additionalFieldId = propertyTemplate.DataSetPropertyTemplate.AdditionalFieldId;

                requestItems.Add(new CatalogPropertyRequestDto2(
                    catalogDataSetId.Value,
                    catalogMainFieldId,
                    additionalFieldId,
                    recordIds,
                    catalogPropertyDto.PropertyId));
            }
        }

        // Requests for every property go out together, in the order the properties were given.
        var data = await _tableManagementService.GetCatalogPropertiesAsync(requestItems, cToken);

        return data;
    }

    /// <summary>
    /// Wraps a single list of values into the batch API above so that one template's catalog values
    /// can be refreshed on their own.
    /// </summary>
    public async Task<List<CatalogPropertyDto>> RefreshCatalogValuesForValuesAsync(
        List<CatalogPropertyDto> values,
        int propertyTemplateId,
        CancellationToken ct)
    {
        // An empty list is returned as the same instance, without any database access.
        if (values.Count == 0)
            return values;

        // The data set and its fields are loaded eagerly because GetCatalogPropertiesAsync reads
        // DataSetPropertyTemplate.DataSet.Fields to find the main field.
        var propertyTemplate = await _db.PropertyTemplates
            .Include(x => x.DataSetPropertyTemplate)
            .ThenInclude(x => x!.DataSet)
            .ThenInclude(x => x.Fields)
            .FirstOrDefaultAsync(x => x.Id == propertyTemplateId, ct);

        // An unknown template id leaves the values unchanged.
        if (propertyTemplate == null)
            return values;

        // The fresh Guid stands in the PropertyId slot only so that this list's result can be
        // picked out of the returned dictionary.
        var tempKey = Guid.NewGuid();
        var tempPropertiesWithPropertyMetaData = new CatalogPropertyWithPropertyMetaData
        {
            PropertyTemplateId = propertyTemplateId,
            PropertyId = tempKey,
            CatalogPropertyDtos = values
        };

        var resultDict = await GetCatalogPropertiesAsync(
            [tempPropertiesWithPropertyMetaData],
            [propertyTemplate],
            ct);

        // If no entry comes back for the key, the original values are returned. OfType drops any
        // null elements from the refreshed list.
        return resultDict.TryGetValue(tempKey, out var refreshedList) && refreshedList != null
            ? refreshedList.OfType<CatalogPropertyDto>().ToList()
            : values;
    }

    /// <summary>
    /// Only data sets without an OrgStructure are checked, so an org-structure data set with the
    /// same name does not count as a match.
    /// </summary>
    public Task<bool> IsDataSetExistByNameAsync(string name, CancellationToken cancellationToken)
    {
        return _db.DataSets.AnyAsync(x => x.Name == name && x.OrgStructure == null, cancellationToken);
    }

    /// <summary>
    /// Every dependency is stored as given; none is used inside the constructor.
    /// </summary>
    public DataSetQueryFacade(IDataSetService dataSetService, ITableManagementService tableManagementService,
        IMapper mapper, IStringLocalizer<SharedResource> localizer,
        IOrgStructureService orgStructureService, IAccessEvaluationService accessEvaluationService,
        PSDatabaseContext db)
    {
        _dataSetService = dataSetService;
        _tableManagementService = tableManagementService;
        _mapper = mapper;
        _localizer = localizer;
        _orgStructureService = orgStructureService;
        _accessEvaluationService = accessEvaluationService;
        _db = db;
    }

    /// <summary>
    /// For Table, only data sets the user can read are listed, and the flag tells whether update is
    /// allowed. For OrgStructure, every data set is listed with the same edit flag taken from the
    /// business-structure edit permission. Any other type yields an empty list.
    /// </summary>
    // Ids among the given data sets that have an enabled object source.
    private async Task<HashSet<Guid>> GetEnabledObjectSourceIdsAsync(Guid[] dataSetIds, CancellationToken cancellationToken) =>
        (await _db.DataSetObjectSources.Where(s => s.IsEnabled && dataSetIds.Contains(s.DataSetId)).Select(s => s.DataSetId).ToListAsync(cancellationToken)).ToHashSet();

    /// <summary>
    /// Builds the entries in the order of the allowedDataSets dictionary. For Table, the access
    /// service decides which ids appear at all. IsObjectSource is true when the data set belongs to
    /// an org structure or has an enabled object source.
    /// </summary>
    public async Task<List<DataSetStructureDto>> GetAllDatasetsAsync(DataSetType dataSetType, UserDto user,
        CancellationToken cancellationToken)
    {
        var dataSets = await _dataSetService.GetAllDataSetsAsync(dataSetType, cancellationToken);
        // The array is reused if the service already returned one, so the set is not enumerated
        // again for each lookup below.
        var dataSetsArray = dataSets as DataSet[] ?? dataSets.ToArray();
        var allowedDataSets = new Dictionary<Guid, bool>();

        if (dataSetType == DataSetType.Table)
        {
            // Ids go to the access service as strings, and the dictionary comes back keyed by
            // Guid, with the value saying whether update is allowed.
            allowedDataSets = await _accessEvaluationService.FilterReadableResourcesWithUpdateOperation<Guid>(user,
                AccessRuleResourceType.DataSet,
                dataSetsArray.Select(x => x.Id.ToString()), false, cancellationToken);
        }
        else if (dataSetType == DataSetType.OrgStructure)
        {
            // The permission filter admits only the edit key, so the returned set can answer
            // nothing else.
            var permissions = await _accessEvaluationService.GetPermissions(user,
                p => p == PermissionToEditBusinessStructure, cancellationToken);
            var isAllowToEdit = permissions.Contains(PermissionToEditBusinessStructure);

            // Every org-structure data set gets the same flag, taken from one permission.
            allowedDataSets = dataSetsArray.ToDictionary(x => x.Id, x => isAllowToEdit);
        }

        // One query covers all allowed ids. For types other than Table and OrgStructure it runs
        // with an empty array.
        var hashSet = await GetEnabledObjectSourceIdsAsync(allowedDataSets.Keys.ToArray(), cancellationToken);

        var response = new List<DataSetStructureDto>();
        foreach (var (resourceId, isAllowToEdit) in allowedDataSets)
        {
            // The entity for each allowed id is looked up in the loaded array. An id the access
            // service returns that is not in the array adds no entry.
            var dataSet = dataSetsArray.FirstOrDefault(x => x.Id == resourceId);
            if (dataSet is not null)
            {
                response.Add(new DataSetStructureDto
                {
                    Id = dataSet.Id,
                    Name = dataSet.Name,
                    Description = dataSet.Description,
                    DisplayOrder = dataSet.DisplayOrder,
                    IsAllowToEdit = isAllowToEdit,
                    IsTemplateTable = dataSet.IsTemplateTable,
                    Fields = _mapper.Map<List<DataSetFieldDto>>(dataSet.Fields),
                    TagIds = dataSet.Tags.Select(x => x.Id).ToList(),
                    IsObjectSource = dataSet.OrgStructureId is not null || hashSet.Contains(dataSet.Id)
                });
            }
        }

        return response;
    }

    /// <summary>
    /// Throws NotFoundException for an unknown id and AccessDeniedException when the user may not
    /// read it. Which check applies depends on whether the data set belongs to an org structure.
    /// </summary>
    public async Task<DataSetStructureDto> GetDatasetStructureAsync(Guid id, UserDto user,
        CancellationToken cancellationToken)
    {
        var dataSet = await _dataSetService.GetDataSetByIdAsync(id, cancellationToken);

        if (dataSet is null)
        {
            throw new NotFoundException(_localizer["DataSetNotFound", id]);
        }

        var isAllowToEdit = false;
        // A data set with no org structure is a regular table and is checked against access rules
        // on this single resource.
        if (dataSet.OrgStructureId is null)
        {
            // A null result, or a result without this id, means the user holds no operation on the
            // data set, so access is denied.
            var resultWithOperations = await _accessEvaluationService.GetOperationsOnResources(user,
                AccessRuleResourceType.DataSet, [dataSet.Id.ToString()], false, cancellationToken);

            if (resultWithOperations is null ||
                !resultWithOperations.TryGetValue(dataSet.Id.ToString(), out var operations))
            {
                throw new AccessDeniedException();
            }

            // Edit is allowed only when the Editor bit is set in the returned operations.
            isAllowToEdit = operations.HasFlag(AccessRole.Editor);
        }
        else
        {
            // Both keys are fetched in one call. View is required to see the structure, and edit
            // only sets the flag.
            var permissions = await _accessEvaluationService.GetPermissions(user,
                p => p == PermissionToEditBusinessStructure || p == PermissionToViewBusinessStructure,
                cancellationToken);

            if (!permissions.Contains(PermissionToViewBusinessStructure))
            {
                throw new AccessDeniedException();
            }

            isAllowToEdit = permissions.Contains(PermissionToEditBusinessStructure);
        }

        // Unlike the list in GetAllDatasetsAsync, this DTO sets IsHierarchy and leaves
        // DisplayOrder, IsTemplateTable and IsObjectSource at their defaults.
        var response = new DataSetStructureDto
        {
            Id = dataSet.Id,
            Name = dataSet.Name,
            Description = dataSet.Description,
            Fields = _mapper.Map<List<DataSetFieldDto>>(dataSet.Fields),
            IsAllowToEdit = isAllowToEdit,
            TagIds = dataSet.Tags.Select(x => x.Id).ToList(),
            IsHierarchy = dataSet.IsHierarchy
        };

        return response;
    }

    /// <summary>
    /// Plain paging with no pinned rows.
    /// </summary>
    public async Task<DataSetDataResponseDto> GetDataAsync(Guid id, DataSetDataRequestDto request, UserDto user, CancellationToken cancellationToken = default)
    {
        var response = await GetDataInternalAsync(id, request, user, Array.Empty<string>(), cancellationToken);

        return response;
    }

    /// <summary>
    /// Same as GetDataAsync, except that the request's PinnedIds are passed to the table service
    /// with the page query.
    /// </summary>
    public async Task<DataSetDataResponseDto> GetCatalogDataWithPinnedRowsAsync(
        Guid catalogId,
        CatalogDataWithPinnedRowsRequestDto request,
        UserDto user,
        CancellationToken cancellationToken)
    {
        var response = await GetDataInternalAsync(catalogId, request, user, request.PinnedIds, cancellationToken);

        return response;
    }

    /// <summary>
    /// Fetches one page and the total count in two separate service calls, then adds sanitized
    /// field metadata and the edit flag. It is shared by the plain and pinned-row entry points,
    /// which differ only in pinnedIds.
    /// </summary>
    public async Task<DataSetDataResponseDto> GetDataInternalAsync(
        Guid id,
        DataSetDataRequestDto request,
        UserDto user,
        IReadOnlyCollection<string> pinnedIds,
        CancellationToken cancellationToken)
    {
        // The loaded entity supplies the fields, name and flags used in the response.
        var dataSet = await _dataSetService.GetDataSetByIdAsync(id, cancellationToken);

        // Enum.Parse ignores case but throws ArgumentException for a name FilterOperator lacks. A
        // bad operator therefore fails before any data query. For example, "equals" parses to
        // FilterOperator.Equals.
        var filterSpecs = request.Filters
            .Select(f => new FilterSpecification
            {
                DataSetId = id,
                FieldName = f.FieldName,
                Operator = Enum.Parse<FilterOperator>(f.Operator, true),
                Value = f.Value
            })
            .ToArray();

        // Sort directions are parsed the same way, and an unknown direction throws.
        var sortSpecs = request.Sorts
            .Select(s => new SortSpecification
            {
                DataSetId = id,
                FieldName = s.FieldName,
                SortDirection = Enum.Parse<SortDirection>(s.Direction, true)
            })
            .ToArray();

        var pagination = new PaginationSpecification
        {
            PageNumber = request.PageNumber,
            PageSize = request.PageSize
        };

        // Invalid paging stops the request with a localized ArgumentException before any query
        // runs.
        if (!pagination.IsValid())
        {
            throw new ArgumentException(_localizer["IncorrectPaginationParameters"].ToString());
        }

        // No joins are used here. The pinned ids are copied into an array for the service call.
        var data = await _tableManagementService.GetDataAsync(
            id,
            [],
            sortSpecs,
            filterSpecs,
            pagination,
            request.DataSetType,
            pinnedIds.ToArray(),
            cancellationToken);


        // The count uses the same filters but not the pinned ids, in a query separate from the
        // page fetch.
        var totalRecords = await _tableManagementService.GetTotalRecordsAsync(id, filterSpecs, request.DataSetType, cancellationToken);
        // Rounds up. For example, 101 records with page size 20 gives 5.05, which becomes 6 pages;
        // 0 records gives 0 pages.
        var totalPages = (int)Math.Ceiling((double)totalRecords / pagination.PageSize);

        // All base types are loaded so that SanitizeDataSetField can resolve each field's type
        // without a query per field.
        var baseTypes = await _db.BaseTypes.ToArrayAsync(cancellationToken);

        var dataSetFields = dataSet.Fields.ToList();

        // Fields are sanitized first and then ordered by DisplayOrder for the response.
        var sanitizedFields = dataSetFields
            .Select(f => f.SanitizeDataSetField(dataSet.Name, baseTypes))
            .OrderBy(k => k.DisplayOrder)
            .ToList();

        // The edit flag comes from access rules for the Editor role on this data set, whatever its
        // type.
        var isAllowToEdit = await _accessEvaluationService.IsResourceAccessible(user,
            AccessRuleResourceType.DataSet, AccessRole.Editor, dataSet.Id.ToString(), cancellationToken);

        // Every cell is converted to a string, and null cells become empty strings, so clients
        // never receive a null value in Data.
        var response = new DataSetDataResponseDto
        {
            Id = dataSet.Id,
            DataSetName = dataSet.Name,
            Fields = sanitizedFields,
            Data = data.Select(row => row.ToDictionary(k => k.Key, v => v.Value?.ToString() ?? string.Empty)).ToList(),
            Pagination = new PaginationMetadata
            {
                PageNumber = pagination.PageNumber,
                PageSize = pagination.PageSize,
                TotalRecords = totalRecords,
                TotalPages = totalPages
            },
            IsAllowToEdit = isAllowToEdit,
            IsAdditionalTable = dataSet.IsAdditionalTable,
            DisplayOrder = dataSet.DisplayOrder
        };

        return response;
    }

    /// <summary>
    /// The ids of each tag's data sets are sent as strings.
    /// </summary>
    public async Task<List<DataSetTagDto>> GetTagsAsync(CancellationToken cancellationToken)
    {
        var tags = await _dataSetService.GetTagsAsync(cancellationToken);

        return tags.Select(x => new DataSetTagDto(x.Id, x.Name, x.IsRequired,
                x.DataSets.Select(ds => ds.Id.ToString()).ToList()))
            .ToList();
    }

    /// <summary>
    /// Fetches the dependencies of one record and drops those whose org-structure selection no
    /// longer resolves in the current structure. It then fills in space names from the analytic
    /// hierarchies.
    /// </summary>
    public async Task<DataSetRecordDependencyDto[]> GetRecordDependenciesAsync(Guid dataSetId, string recordId, DataSetType dataSetType, CancellationToken cancelToken)
    {
        var orgStructure = await _orgStructureService.GetOrgStructureWithDataSetAsync(cancelToken);

        // The business-role catalog check is passed through, and it changes how the table service
        // looks for dependencies.
        var isBusinessRoleCatalog = IsBusinessRoleCatalog(orgStructure, dataSetId);

        var dependencies = await _tableManagementService.GetRecordDependenciesAsync(dataSetId, recordId, dataSetType, isBusinessRoleCatalog, cancelToken);

        // An empty result returns early, which also skips the space-name query.
        if (dependencies.Length == 0)
        {
            return dependencies;
        }

        // Re-validate org structure paths at response time.
        var pathsToValidate = new List<List<KeyValuePair<Guid, string>>>();
        // Maps each position in pathsToValidate back to its dependency index. For example, with
        // four dependencies where only 1 and 3 have paths, pathsToValidate is [p1, p3] and this
        // list is [1, 3].
        var indexByPathIdx = new List<int>();
        // Dependencies without a selected entity are never validated, so they are always kept.
        for (var i = 0; i < dependencies.Length; i++)
        {
            var path = dependencies[i].SelectedEntity;
            if (path is { Count: > 0 })
            {
                pathsToValidate.Add(path);
                indexByPathIdx.Add(i);
            }
        }

        // Every index starts as valid and is only removed when its path fails.
        var validIndices = new HashSet<int>(Enumerable.Range(0, dependencies.Length));

        if (pathsToValidate.Count > 0)
        {
            // Returns positions within pathsToValidate, not dependency indices. In the example
            // above, a result of {0} removes dependency 3 and keeps dependency 1.
            var validPathIndices = await _tableManagementService.ValidateOrgStructPathsAsync(
                orgStructure,
                pathsToValidate,
                cancelToken);

            for (var j = 0; j < pathsToValidate.Count; j++)
            {
                if (!validPathIndices.Contains(j))
                {
                    validIndices.Remove(indexByPathIdx[j]);
                }
            }
        }

        // Where with an index keeps the original order of the surviving dependencies.
        var filtered = dependencies
            .Where((_, i) => validIndices.Contains(i))
            .ToArray();

        // One query fetches the titles of all spaces that the kept dependencies refer to.
        var spaceNames = await GetSpaceNames(filtered, cancelToken);
        foreach (var depDto in filtered)
        {
            // A space with no matching hierarchy leaves SpaceName null, because TryGetValue yields
            // default.
            spaceNames.TryGetValue(depDto.SpaceId, out var spaceName);
            depDto.SpaceName = spaceName;
        }

        return filtered;
    }

    /// <summary>
    /// True if anything still depends on the data set. Business-role catalogs use a dedicated
    /// check; other data sets count only org-structure paths that still resolve.
    /// </summary>
    public async Task<bool> HasAnyDependenciesInDataSetAsync(Guid dataSetId, DataSetType dataSetType, CancellationToken cancelToken)
    {
        var orgStructure = await _orgStructureService.GetOrgStructureWithDataSetAsync(cancelToken);

        // For the business-role catalog the answer comes from the service directly, and no path
        // validation is done.
        if (IsBusinessRoleCatalog(orgStructure, dataSetId))
        {
            return await _tableManagementService.HasAnyBusinessRoleDependencyAsync(cancelToken);
        }

        var pathKpVs = await _tableManagementService.GetOrgStructPathsReferencingDataSetAsync(dataSetId, dataSetType, cancelToken);

        // With no referencing paths there is nothing to validate, so the result is false.
        if (pathKpVs.Count == 0)
        {
            return false;
        }

        // One valid path is enough for the answer to be true.
        var validIndices = await _tableManagementService.ValidateOrgStructPathsAsync(orgStructure, pathKpVs, cancelToken);
        return validIndices.Count > 0;
    }

    /// <summary>
    /// A null org structure gives false. Otherwise the data set must belong to it, be flagged
    /// IsBusinessRoleRelatedTable and have DisplayOrder 6, where a null DisplayOrder counts as 0.
    /// </summary>
    private static bool IsBusinessRoleCatalog(OrganizationalStructure? orgStructure, Guid dataSetId)
    {
        if (orgStructure == null)
        {
            return false;
        }

        return orgStructure.DataSets.Any(ds =>
            ds.Id == dataSetId
            && ds.IsBusinessRoleRelatedTable
            && (ds.DisplayOrder ?? 0) == 6);
    }

    /// <summary>
    /// Fills OrgStructPath and OrgStructLeafName from freshly resolved names. A record whose
    /// selection no longer resolves is dropped from the result, while a record without a selection
    /// is kept with an empty path.
    /// </summary>
    public async Task<DataSetRelatedOrgStructDto[]> GetRelatedOrgStructDataAsync(Guid dataSetId, string recordId, DataSetType dataSetType,
        CancellationToken cancelToken)
    {
        var relatedOrgStructData =
            await _tableManagementService.GetRelatedOrgStructDataAsync(dataSetId, recordId, dataSetType, cancelToken);

        if (relatedOrgStructData.Length == 0)
        {
            return relatedOrgStructData;
        }

        // Space names are fetched for all records before any are dropped, so the dictionary may
        // hold titles no kept record uses.
        var spaceNames = await GetSpaceNames(relatedOrgStructData, cancelToken);

        // Links each record's array index to the synthetic key its selection was sent under.
        var keysByIndex = new Dictionary<int, Guid>();
        var selectionsForRefresh = new Dictionary<Guid, List<List<KeyValuePair<Guid, string>>>>();
        for (var i = 0; i < relatedOrgStructData.Length; i++)
        {
            var selectedEntity = relatedOrgStructData[i].SelectedEntity;
            if (selectedEntity is not { Count: > 0 })
            {
                continue;
            }
            // Each record gets its own key, so two records with the same path still receive
            // separate results.
            var key = Guid.NewGuid();
            keysByIndex[i] = key;
            selectionsForRefresh[key] = [selectedEntity];
        }

        Dictionary<Guid, List<TreePropertyDto>>? orgStructNamesLookup = null;
        // The org structure is loaded only when at least one record has a selection to refresh.
        if (selectionsForRefresh.Count > 0)
        {
            var orgStructure = await _orgStructureService.GetOrgStructureWithDataSetAsync(cancelToken);
            orgStructNamesLookup = await _tableManagementService.RefreshOrgStructNamesAsync(
                orgStructure,
                selectionsForRefresh.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
                cancelToken);
        }

        var response = new List<DataSetRelatedOrgStructDto>();
        for (var i = 0; i < relatedOrgStructData.Length; i++)
        {
            var dto = relatedOrgStructData[i];
            if (dto.SelectedEntity is { Count: > 0 })
            {
                // A selected record is dropped when no names came back for it. This covers the
                // case where the whole refresh was skipped, and an empty list means the path no
                // longer resolves.
                if (orgStructNamesLookup is null
                    || !keysByIndex.TryGetValue(i, out var lookupId)
                    || !orgStructNamesLookup.TryGetValue(lookupId, out var names)
                    || names.Count == 0)
                {
                    continue;
                }

                // Only the first tree entry is used. Its AdditionalNames come first and the leaf
                // name last, and blank parts are removed. For example, ["Company", "Sales"] with
                // leaf "Team A" gives "Company / Sales / Team A", and null AdditionalNames give
                // just "Team A".
                var leafName = names[0];
                var nameSegments = (leafName.AdditionalNames ?? [])
                    .Concat([leafName.Name])
                    .Where(v => !string.IsNullOrWhiteSpace(v));

                dto.OrgStructPath = string.Join(" / ", nameSegments);
                dto.OrgStructLeafName = leafName.Name;
            }
            else
            {
                // Records without a selection get an empty path, and OrgStructLeafName is left as
                // it came.
                dto.OrgStructPath = string.Empty;
            }

            spaceNames.TryGetValue(dto.SpaceId, out var spaceName);
            dto.SpaceName = spaceName;
            response.Add(dto);
        }

        return response.ToArray();
    }

    /// <summary>
    /// Works like GetRelatedOrgStructDataAsync but finds records by a composite key in an
    /// additional data set. The org structure is loaded first because the lookup itself needs it,
    /// and the same instance is reused for the name refresh.
    /// </summary>
    public async Task<DataSetRelatedOrgStructDto[]> GetRelatedOrgStructDataByCompositeKeyAsync(
        Guid additionalDataSetId,
        Dictionary<string, string> compositeKey,
        CancellationToken cancelToken)
    {
        // Unlike the id-based variant, this load happens even when no record will need a name
        // refresh.
        var orgStructure = await _orgStructureService.GetOrgStructureWithDataSetAsync(cancelToken);

        var relatedOrgStructData =
            await _tableManagementService.GetRelatedOrgStructDataByCompositeKeyAsync(
                orgStructure, additionalDataSetId, compositeKey, cancelToken);

        if (relatedOrgStructData.Length == 0)
        {
            return relatedOrgStructData;
        }

        var spaceNames = await GetSpaceNames(relatedOrgStructData, cancelToken);

        var keysByIndex = new Dictionary<int, Guid>();
        var selectionsForRefresh = new Dictionary<Guid, List<List<KeyValuePair<Guid, string>>>>();
        for (var i = 0; i < relatedOrgStructData.Length; i++)
        {
            var selectedEntity = relatedOrgStructData[i].SelectedEntity;
            if (selectedEntity is not { Count: > 0 })
            {
                continue;
            }

            var key = Guid.NewGuid();
            keysByIndex[i] = key;
            selectionsForRefresh[key] = [selectedEntity];
        }

        Dictionary<Guid, List<TreePropertyDto>>? orgStructNamesLookup = null;
        if (selectionsForRefresh.Count > 0)
        {
            orgStructNamesLookup = await _tableManagementService.RefreshOrgStructNamesAsync(
                orgStructure,
                selectionsForRefresh.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
                cancelToken);
        }

        var response = new List<DataSetRelatedOrgStructDto>();
        for (var i = 0; i < relatedOrgStructData.Length; i++)
        {
            var dto = relatedOrgStructData[i];
            if (dto.SelectedEntity is { Count: > 0 })
            {
                if (orgStructNamesLookup is null
                    || !keysByIndex.TryGetValue(i, out var lookupId)
                    || !orgStructNamesLookup.TryGetValue(lookupId, out var names)
                    || names.Count == 0)
                {
                    continue;
                }

                var leafName = names[0];
                var nameSegments = (leafName.AdditionalNames ?? [])
                    .Concat([leafName.Name])
                    .Where(v => !string.IsNullOrWhiteSpace(v));

                dto.OrgStructPath = string.Join(" / ", nameSegments);
                dto.OrgStructLeafName = leafName.Name;
            }
            else
            {
                dto.OrgStructPath = string.Empty;
            }

            spaceNames.TryGetValue(dto.SpaceId, out var spaceName);
            dto.SpaceName = spaceName;
            response.Add(dto);
        }

        return response.ToArray();
    }

    /// <summary>
    /// Passes straight through; removal, creation and update rules belong to the data set service.
    /// </summary>
    public async Task CreateOrUpdateTagsAsync(
        List<int>? removeTagIds,
        List<string>? tagNamesForAdd,
        List<TagDto>? tagsForUpdate,
        CancellationToken cToken)
    {
        await _dataSetService.CreateOrUpdateTagsAsync(removeTagIds, tagNamesForAdd, tagsForUpdate, cToken);
    }


    /// <summary>
    /// Counts records with the same filter parsing as GetDataInternalAsync, so an unknown operator
    /// name throws ArgumentException before the count runs.
    /// </summary>
    public Task<int> GetTotalRecordsInDatasetAsync(
        Guid id,
        DataSetDataRequestDto request,
        CancellationToken cancellationToken = default)
    {
        var filterSpecs = request.Filters
            .Select(f => new FilterSpecification
            {
                DataSetId = id,
                FieldName = f.FieldName,
                Operator = Enum.Parse<FilterOperator>(f.Operator, true),
                Value = f.Value
            })
            .ToArray();


        return _tableManagementService.GetTotalRecordsAsync(id, filterSpecs, request.DataSetType, cancellationToken);
    }

    /// <summary>
    /// Returns space titles keyed by SpaceId, matched against AnalyticHierarchies.MapId.
    /// ToDictionaryAsync throws if two hierarchies share a MapId. A space with no hierarchy simply
    /// has no entry.
    /// </summary>
    private async Task<Dictionary<Guid, string>> GetSpaceNames(
        IEnumerable<DataSetRecordDependencyDto> results,
        CancellationToken ctx)
    {
        // Distinct keeps the id list that EF Core turns into an IN clause free of repeats.
        var spaceIds = results.Select(r => r.SpaceId).Distinct();

        var spaceNames = await _db.AnalyticHierarchies
            .AsNoTracking()
            .Where(h => spaceIds.Contains(h.MapId))
            .ToDictionaryAsync(h => h.MapId, h => h.Title, ctx);

        return spaceNames;
    }

    /// <summary>
    /// Returns true when every given org-structure path still resolves to a name, and also when
    /// there are no paths.
    /// </summary>
    public async Task<bool> ValidatePaths(IReadOnlyCollection<Dictionary<Guid, string>> paths,
        CancellationToken cancellationToken)
    {
        if (paths.IsEmpty())
        {
            return true;
        }

        // Paths with the same LTree form are validated only once. Each dictionary is turned into
        // the list-of-pairs shape the refresh API takes.
        var uniquePaths = paths
            .DistinctBy(p => p.ToLTree())
            .Select(p => new List<KeyValuePair<Guid, string>>(p.Select(o => new KeyValuePair<Guid, string>(o.Key, o.Value))))
            .ToArray();

        var orgStructure = await _orgStructureService.GetOrgStructureWithDataSetAsync(cancellationToken);

        // Each unique path gets its own Guid key. The keys are never read back, because only the
        // set of results as a whole is inspected.
        var bestSelectionsToRefreshName = uniquePaths.ToDictionary(_ => Guid.NewGuid(), path => new List<List<KeyValuePair<Guid, string>>> { path })!;
        var result = await _tableManagementService.RefreshOrgStructNamesAsync(orgStructure, bestSelectionsToRefreshName, cancellationToken);

        // The result is true only when every returned entry has at least one resolved name.
        return result.Values.All(v => v.Count > 0);
    }

    /// <summary>
    /// Returns one tuple per matching junction row, holding the employee key and the main values of
    /// the linked position and org unit. An employee with several assignments appears several
    /// times. If the structure has no recognizable assignment table, the result is empty.
    /// </summary>
    public async Task<IReadOnlyList<(string, string, string)>> GetEmployeeAssignmentsAsync(
        string[] employeePks,
        CancellationToken cancellationToken)
    {
        // Blank keys are removed and duplicates collapse with ordinal string equality, so "A1" and
        // "a1" stay distinct.
        var distinctPks = employeePks
            .Where(pk => !string.IsNullOrWhiteSpace(pk))
            .Distinct()
            .ToArray();

        if (distinctPks.Length == 0)
        {
            return [];
        }

        // A missing org structure gives an empty result rather than an error.
        var orgStructure = await _orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(cancellationToken);
        if (orgStructure == null)
        {
            return [];
        }

        // An empty result means no additional table fits the employee, position and org unit
        // pattern that ResolveAssignmentTopology looks for.
        var topologyNullable = ResolveAssignmentTopology(orgStructure);
        if (topologyNullable is not { } segments)
        {
            return [];
        }

        // The employee data set itself is discarded, because the employee key is read from the
        // junction's foreign key column.
        var (junction, _, positionDataSet, orgUnitDataSet, employeeFkField, positionFkField, orgUnitFkField) = segments;

        // Primary keys are the join targets and main fields give the readable values. If any of
        // the four is missing, the result is empty.
        var positionPkField = positionDataSet.Fields.FirstOrDefault(f => f.IsPrimaryKey);
        var orgUnitPkField = orgUnitDataSet.Fields.FirstOrDefault(f => f.IsPrimaryKey);
        var positionMainField = positionDataSet.Fields.FirstOrDefault(f => f.IsMain);
        var orgUnitMainField = orgUnitDataSet.Fields.FirstOrDefault(f => f.IsMain);

        if (positionPkField == null
            || orgUnitPkField == null
            || positionMainField == null
            || orgUnitMainField == null)
        {
            return [];
        }

        // These names must match the column keys in the rows the table service returns, so each
        // field is built with the same flag the query uses for it.
        var employeeFkKey = employeeFkField.BuildField(false);
        var positionKey = positionMainField.BuildField(true);
        var orgUnitKey = orgUnitMainField.BuildField(true);

        // Inner joins from the junction to position and to org unit. A junction row with no
        // matching position or org unit row yields no result.
        var joins = new[]
        {
            BuildDirectJoin(positionDataSet.Id, positionFkField, positionPkField),
            BuildDirectJoin(orgUnitDataSet.Id, orgUnitFkField, orgUnitPkField)
        };

        var result = new List<(string, string, string)>();

        foreach (var chunk in distinctPks.Chunk(EmployeePkChunkSize))
        {
            // An In filter on the junction's employee foreign key limits each query to the keys in
            // the current chunk.
            var filters = new[]
            {
                new FilterSpecification
                {
                    DataSetId = junction.Id,
                    FieldName = employeeFkField.Name,
                    Operator = FilterOperator.In,
                    Value = chunk.Cast<object>().ToArray()
                }
            };

            // Null pagination and no sort return every matching row of the chunk, in the order the
            // service produces.
            var rows = await _tableManagementService.GetDataAsync(
                junction.Id,
                joins,
                Array.Empty<SortSpecification>(),
                filters,
                pagination: null,
                DataSetType.OrgStructure,
                Array.Empty<string>(),
                cancellationToken);

            foreach (var row in rows)
            {
                // Rows without an employee key are skipped. A missing position or org unit value
                // becomes an empty string, so the tuple is still added.
                var employeePk = ReadValue(row, employeeFkKey);
                if (string.IsNullOrEmpty(employeePk))
                {
                    continue;
                }

                var position = ReadValue(row, positionKey) ?? string.Empty;
                var orgUnit = ReadValue(row, orgUnitKey) ?? string.Empty;

                result.Add((employeePk, position, orgUnit));
            }
        }

        return result;
    }

    /// <summary>
    /// Searches the additional tables for one that references exactly three visible data sets: the
    /// org unit (the root), an employee set linked by the only single-column foreign key, and a
    /// position set. The first additional table that fits is used; if none fits, the result is
    /// null.
    /// </summary>
    private static AssignmentTopology? ResolveAssignmentTopology(OrganizationalStructure orgStructure)
    {
        // Visible data sets are those that are not additional tables, ordered by DisplayOrder.
        // Fewer than three means the pattern cannot exist.
        var visibleDataSets = orgStructure.DataSets
            .Where(dataSet => !dataSet.IsAdditionalTable)
            .OrderBy(dataSet => dataSet.DisplayOrder)
            .ToArray();

        if (visibleDataSets.Length < 3)
        {
            return null;
        }

        var rootDataSet = orgStructure.GetRootDataset();
        if (rootDataSet is null)
        {
            return null;
        }

        var additionalTables = orgStructure.DataSets
            .Where(dataSet => dataSet.IsAdditionalTable)
            .ToArray();

        foreach (var additionalTable in additionalTables)
        {
            var fkReferences = new List<(DataSet VisibleDataSet, DataSetField FkField)>();

            foreach (var visibleDataSet in visibleDataSets)
            {
                // An empty shortest path means this visible data set cannot be reached from the
                // additional table.
                var path = orgStructure.FindShortestPathWithDetails(additionalTable.Id, visibleDataSet.Id);
                if (path.Count == 0)
                {
                    continue;
                }

                // A null result means the path offers no foreign key field usable for this link,
                // so the data set is not counted.
                var fkField = path.ResolveAdditionalFkFieldForMain();
                if (fkField is not null)
                {
                    fkReferences.Add((visibleDataSet, fkField));
                }
            }

            // The loop adds at most one reference per visible data set, so three references means
            // three distinct data sets.
            if (fkReferences.Count != 3)
            {
                continue;
            }

            // Exactly one reference must use a non-composite foreign key; that one is taken as the
            // employee link.
            var singleFkReferences = fkReferences
                .Where(entry => !entry.FkField.IsPartOfCompositeForeignKey)
                .ToArray();

            if (singleFkReferences.Length != 1)
            {
                continue;
            }

            var employee = singleFkReferences[0];
            // FirstOrDefault on a value tuple yields default with null members when the root is
            // not referenced, which is why VisibleDataSet is checked for null.
            var orgUnit = fkReferences.FirstOrDefault(entry => entry.VisibleDataSet.Id == rootDataSet.Id);

            // The root must be referenced and must not also be the employee data set.
            if (orgUnit.VisibleDataSet is null || orgUnit.VisibleDataSet.Id == employee.VisibleDataSet.Id)
            {
                continue;
            }

            // The position is whichever reference is neither the employee nor the org unit.
            var position = fkReferences.FirstOrDefault(entry =>
                entry.VisibleDataSet.Id != employee.VisibleDataSet.Id
                && entry.VisibleDataSet.Id != orgUnit.VisibleDataSet.Id);

            if (position.VisibleDataSet is null)
            {
                continue;
            }

            return new AssignmentTopology(
                Junction: additionalTable,
                EmployeeDataSet: employee.VisibleDataSet,
                PositionDataSet: position.VisibleDataSet,
                OrgUnitDataSet: orgUnit.VisibleDataSet,
                EmployeeFkField: employee.FkField,
                PositionFkField: position.FkField,
                OrgUnitFkField: orgUnit.FkField);
        }

        return null;
    }

    /// <summary>
    /// Makes an inner join to the main data set on a single field pair, with the junction foreign
    /// key on one side and the main data set's primary key on the other.
    /// </summary>
    private static JoinSpecification BuildDirectJoin(
        Guid mainDataSetId,
        DataSetField junctionFkField,
        DataSetField mainPkField)
    {
        return new JoinSpecification
        {
            JoinDataSetId = mainDataSetId,
            JoinType = JoinTypes.Inner,
            Fields =
            [
                new JoinFieldSpecification(junctionFkField, mainPkField)
            ]
        };
    }

    /// <summary>
    /// Returns null both when the column is missing and when its value is null; any other value is
    /// converted with ToString.
    /// </summary>
    private static string? ReadValue(Dictionary<string, object?> row, string key)
    {
        if (!row.TryGetValue(key, out var value))
        {
            return null;
        }

        return value?.ToString();
    }

    /// <summary>
    /// Returns null when there is no org structure or its DataSets is null. Only the data sets
    /// GetVisibleDataSets yields are mapped.
    /// </summary>
    public async Task<OrgStructureDto?> GetOrgStructureSkeletonAsync(CancellationToken cancellationToken)
    {
        var orgStructure = await _orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(cancellationToken);

        if (orgStructure?.DataSets == null)
        {
            return null;
        }

        return new OrgStructureDto
        {
            Id = orgStructure.Id,
            DataSets = orgStructure
                .GetVisibleDataSets()
                .Select(v => _mapper.Map<Application.DTOs.DataSets.DataSetDto>(v))
                .ToList(),
            OrgStructureTemplate = orgStructure.OrgStructureTemplate,
            IsBusinessRolesEnabled = orgStructure.IsBusinessRolesEnabled
        };
    }

    /// <summary>
    /// Returns every data set of the org structure, additional tables included, with mapped fields,
    /// an empty tag list and the business-role flag, together with all structure relations.
    /// </summary>
    public async Task<OrgStructRelationsAndDatasetsResponse>
        GetOrgStructureDatasetsAndRelations(CancellationToken cancellationToken)
    {
        var orgStruct = await _orgStructureService.GetOrgStructureWithDataSetAsync(cancellationToken);
        var relations = await _orgStructureService.GetOrgStructureRelationsAsync(cancellationToken);

        var response = new OrgStructRelationsAndDatasetsResponse
        {
            DataSets = orgStruct.DataSets.Select(x =>
                    new DataSetCreateModelDto(x.Id, x.Name, x.Description, x.DisplayOrder, x.IsAdditionalTable, x.IsTemplateTable,
                        _mapper.Map<List<DataSetFieldDto>>(x.Fields), [], x.IsBusinessRoleRelatedTable))
                .ToArray(),
            Relations = relations.ToArray(),
            OrgStructureTemplate = orgStruct.OrgStructureTemplate,
            IsBusinessRolesEnabled = orgStruct.IsBusinessRolesEnabled
        };

        return response;
    }

    /// <summary>
    /// Refreshes display names of org-structure selections in one batch. An empty input returns
    /// null, not an empty dictionary. The result holds every input key, and a value is dropped when
    /// its selection no longer resolves or when it has neither a business role nor a selected
    /// entity.
    /// </summary>
    public async Task<Dictionary<Guid, List<OrgStructurePropertyDto>>?> RefreshOrgStructNamesAsync(
        Dictionary<Guid, List<OrgStructurePropertyDto>> propertiesWithSelections, CancellationToken ct)
    {
        if (propertiesWithSelections.Count == 0)
            return
                null;

        var orgStructure = await _orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(ct);
        // Without an org structure nothing can resolve, so every key maps to an empty list.
        if (orgStructure == null)
            return
                propertiesWithSelections.ToDictionary(kvp => kvp.Key,
                    _ => new List<OrgStructurePropertyDto>());

        // The business-role catalog is found with the same rule as IsBusinessRoleCatalog: flagged
        // IsBusinessRoleRelatedTable with DisplayOrder 6, where null counts as 0.
        var businessRoleCatalog = orgStructure
            .GetVisibleDataSets()
            .FirstOrDefault(ds => ds.IsBusinessRoleRelatedTable
                                  && (ds.DisplayOrder ?? 0) == 6);

        var bestSelectionsToRefreshName =
            new Dictionary<Guid, List<List<KeyValuePair<Guid, string>>>>();

        var trackedValues =
            new List<(Guid OriginalKey, Guid LookupId,
                OrgStructurePropertyDto OriginalValue)>();

        foreach (var (originalKey, valuesForKey) in propertiesWithSelections)
        {
            foreach (var value in valuesForKey)
            {
                var lookupId = Guid.NewGuid();

                // A business role id takes precedence over SelectedEntity. It is sent as a
                // one-segment path (catalog id, role id), but only if the catalog exists.
                if (!string.IsNullOrEmpty(value.SelectedBusinessRoleId) && businessRoleCatalog != null)
                {
                    bestSelectionsToRefreshName[lookupId] =
                    [
                        [new KeyValuePair<Guid, string>(
                            businessRoleCatalog.Id,
                            value.SelectedBusinessRoleId)]
                    ];
                    trackedValues.Add((originalKey, lookupId, value));
                }
                else if (value.SelectedEntity?.Count > 0)
                {
                    // Otherwise a non-empty SelectedEntity is sent as is. A value with neither is
                    // not tracked and so never appears in the result.
                    bestSelectionsToRefreshName[lookupId] =
                        [value.SelectedEntity];
                    trackedValues.Add((originalKey, lookupId, value));
                }
            }
        }

        Dictionary<Guid, List<TreePropertyDto>>? refreshed = null;

        if (bestSelectionsToRefreshName.Count > 0)
        {
            // The service is called only when at least one selection was collected.
            refreshed = await _tableManagementService.RefreshOrgStructNamesAsync(
                orgStructure, bestSelectionsToRefreshName, ct);
        }

        var result =
            new Dictionary<Guid, List<OrgStructurePropertyDto>>();

        // Seeding every key with an empty list means callers find each key even when none of its
        // values resolved.
        foreach (var key in propertiesWithSelections.Keys)
        {
            result[key] = [];
        }

        // trackedValues keeps input order, so the refreshed values of each key keep their original
        // order.
        foreach (var (originalKey, lookupId, originalValue) in trackedValues)
        {
            if (refreshed != null
                && refreshed.TryGetValue(lookupId, out var tree)
                && tree.Count > 0)
            {
                var first = tree[0];

                // A business role value keeps its original role id and takes its name from the
                // first refreshed entry, with null becoming empty. Other values are built entirely
                // from the refreshed tree entry.
                var dto = !string.IsNullOrEmpty(originalValue.SelectedBusinessRoleId)
                    ? new OrgStructurePropertyDto(
                        first.Name ?? string.Empty,
                        Array.Empty<string>(),
                        [],
                        originalValue.SelectedBusinessRoleId)
                    : first.MapToPropertyDto();

                result[originalKey].Add(dto);
            }
        }

        return result;
    }

    /// <summary>
    /// Single-list wrapper around RefreshOrgStructNamesAsync. The result may be shorter than the
    /// input, because values whose selection no longer resolves are dropped.
    /// </summary>
    public async Task<List<OrgStructurePropertyDto>?>
        RefreshOrgStructNamesForValuesAsync(List<OrgStructurePropertyDto> values, CancellationToken ct)
    {
        // An empty list is returned as is, because the batch method would return null for it.
        if (values.Count == 0)
        {
            return values;
        }

        var key = Guid.NewGuid();

        var result = await RefreshOrgStructNamesAsync(
        new Dictionary<Guid, List<OrgStructurePropertyDto>>
        {
            [key] = values
        }, ct);

        return result?.TryGetValue(key, out var v) == true
            ? v
            : values;
    }

    /// <summary>
    /// Returns the top level of the org-structure tree, which is rows of the root data set sorted
    /// by their main field. An empty structure gives an empty result, while a missing root or next
    /// data set throws NotFoundException.
    /// </summary>
    public async Task<IEnumerable<DataSetTreeItemDto>> GetOrgStructureRootTreeDataAsync(CancellationToken token)
    {
        var orgStructure = await _orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(token);

        if (orgStructure == null || orgStructure.DataSets.Count == 0)
        {
            return [];
        }

        var rootDataSet = orgStructure.GetRootDataset();
        if (rootDataSet is null)
        {
            throw new NotFoundException(_localizer["OrgStructureNotFound"]);
        }

        var childDs = orgStructure.GetNextHierarchicalDataSet(rootDataSet);
        if (childDs is null)
            throw new NotFoundException(_localizer["DataSetNotFound", rootDataSet.Id]);

        var shortestPathWithDs = orgStructure.FindShortestPathWithDetails(rootDataSet.Id, childDs.Id);

        // A self relation is one whose child data set is the root itself, so root rows can nest
        // under other root rows.
        var childRelationship = rootDataSet.ChildRelationships.FirstOrDefault(rel => rel.ChildDataSetId == rootDataSet.Id);
        // When the root references itself, only rows whose foreign key is null are taken, meaning
        // rows without a parent in the same data set.
        IEnumerable<TreeFilterSpecification> filterSpecifications = rootDataSet.ChildRelationships.Any(v => v.ChildDataSetId == rootDataSet.Id)
            ? [new TreeFilterSpecification
            {
                DataSetId = rootDataSet,
                Field = rootDataSet.Fields.First(v => v.IsForeignKey),
                Operator = FilterOperator.Equals,
                Value = null
            }]
            : [];

        // The first subquery follows the self relation and the second follows the first hop toward
        // the next data set. They let the tree service work out whether each row has children of
        // each kind.
        var subQuery = new List<SubQuerySpecification>
        {
            SubQuerySpecification.BuildJoinSpecByDataSetRelation(new OrganizationalStructureGraphDto(Direction.Child, childRelationship!)),
            SubQuerySpecification.BuildJoinSpecByDataSetRelation(shortestPathWithDs.First())
        };

        var response = await BuildDataSetResponseAsync(rootDataSet, filterSpecifications.ToArray(), subQuery.ToArray(), [], orgStructure,
            new SortSpecification
            {
                DataSetId = rootDataSet.Id,
                FieldName = rootDataSet.Fields.First(f => f.IsMain).Name,
                SortDirection = SortDirection.Ascending
            }, token);

        return response;
    }

    /// <summary>
    /// Returns the top rows of a standalone catalog tree. An unknown id gives an empty result.
    /// </summary>
    public async Task<IEnumerable<DataSetTreeItemDto>> GetCatalogRootTreeDataAsync(
        Guid dataSetId,
        CancellationToken cancellationToken)
    {
        var dataSet =
            await _dataSetService.GetDataSetByIdWithParentAndChildAndFieldsAsyncAsync(dataSetId, cancellationToken);

        if (dataSet is null)
        {
            return [];
        }

        var childRelationship = dataSet.ChildRelationships.FirstOrDefault(rel => rel.ChildDataSetId == dataSet.Id);
        IEnumerable<TreeFilterSpecification> filters = dataSet.ChildRelationships.Any(v => v.ChildDataSetId == dataSet.Id)
            ? [new TreeFilterSpecification
            {
                DataSetId = dataSet,
                Field = dataSet.Fields.First(v => v.IsForeignKey),
                Operator = FilterOperator.Equals,
                Value = null
            }]
            : [];

        var subQuery = new List<SubQuerySpecification>
        {
            SubQuerySpecification.BuildJoinSpecByDataSetRelation(new OrganizationalStructureGraphDto(Direction.Child, childRelationship!))
        };

        // The catalog is wrapped in a temporary OrganizationalStructure that holds only this data
        // set, because the tree query takes a structure. DataSetType.Table selects catalog
        // storage.
        var response = await BuildDataSetResponseAsync(dataSet, filters.ToArray(), subQuery.ToArray(), [],
            new OrganizationalStructure() { DataSets = [dataSet] },
            new SortSpecification
            {
                DataSetId = dataSet.Id,
                FieldName = dataSet.Fields.First(f => f.IsMain).Name,
                SortDirection = SortDirection.Ascending
            },
            cancellationToken,
            DataSetType.Table);

        return response;
    }

    /// <summary>
    /// Returns the children of one tree node. The branch depends on the case: self-referencing rows
    /// of the same data set, the next data set's rows in SimplePattern, or, otherwise, rows reached
    /// through the first hop of the path, with joins and filters that depend on whether the parent
    /// is the root.
    /// </summary>
    public async Task<IEnumerable<DataSetTreeItemDto>> GetOrgStructureTreeLeafAsync(
        GetChildDataRequestDto dto,
        CancellationToken token)
    {
        var orgStructure =
            await _orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(token);
        // First throws if the requested data set is not part of the org structure.
        var parentDataSet = orgStructure.DataSets.First(v => v.Id == dto.DataSetId);

        DataSet? childDataSet = orgStructure.GetNextHierarchicalDataSet(parentDataSet);

        if (childDataSet is null)
            throw new NotFoundException(_localizer["DataSetNotFound", parentDataSet.Id]);

        var shortestPathWithDs = orgStructure.FindShortestPathWithDetails(parentDataSet.Id, childDataSet.Id);

        // When GetChildren is true the self relation is ignored, so the request moves on to the
        // next data set instead of nested rows of the same one.
        var childRelationship = !dto.GetChildren ? parentDataSet.ChildRelationships.FirstOrDefault(rel => rel.ChildDataSetId == parentDataSet.Id) : null;

        // An empty path means the child data set cannot be reached, so there are no children to
        // return.
        if (shortestPathWithDs.Count == 0)
            return [];

        // Nested rows are those whose foreign key equals the node's value, and the subqueries
        // again report both kinds of children.
        if (childRelationship is not null)
        {
            var filters = new[]
            {
                new TreeFilterSpecification
                {
                    DataSetId = parentDataSet,
                    Field = parentDataSet.Fields.First(v => v.IsForeignKey),
                    Operator = FilterOperator.Equals,
                    Value = dto.DataSetIdValue
                }
            };

            var subQueries = new[]
            {
                SubQuerySpecification.BuildJoinSpecByDataSetRelation(new OrganizationalStructureGraphDto(
                    Direction.Child, childRelationship)),
                SubQuerySpecification.BuildJoinSpecByDataSetRelation(shortestPathWithDs.First())
            };

            var result = await BuildDataSetResponseAsync(parentDataSet, filters, subQueries, [], orgStructure,
                new SortSpecification
                {
                    DataSetId = parentDataSet.Id,
                    FieldName = parentDataSet.Fields.First(f => f.IsMain).Name,
                    SortDirection = SortDirection.Ascending
                }, token);

            return result;
        }


        var joinSpecifications = new List<JoinSpecification>();
        var treeFilterSpecifications = new List<TreeFilterSpecification>();
        var subQuerySpecifications = new List<SubQuerySpecification>();

        // In SimplePattern the child data set holds a foreign key straight to the parent, so one
        // filter on it is enough.
        if (orgStructure.OrgStructureTemplate == OrgStructureTemplate.SimplePattern)
        {
            treeFilterSpecifications.Add(new TreeFilterSpecification
            {
                DataSetId = childDataSet,
                Field = childDataSet.Fields.First(v => v.IsForeignKey),
                Operator = FilterOperator.Equals,
                Value = dto.DataSetIdValue
            });

            // Subqueries along the path to the data set after the child let each returned row
            // report whether it has children.
            var cDs = orgStructure.GetNextHierarchicalDataSet(childDataSet);

            if (cDs is not null)
            {
                var subQueryPath = orgStructure.FindShortestPathWithDetails(childDataSet.Id, cDs.Id);
                foreach (var graphDto in subQueryPath)
                {
                    subQuerySpecifications.Add(SubQuerySpecification.BuildJoinSpecByDataSetRelation(graphDto));
                }
            }


            var response = await BuildDataSetResponseAsync(childDataSet, treeFilterSpecifications.ToArray(), subQuerySpecifications.ToArray(),
                joinSpecifications.ToArray(), orgStructure,
                new SortSpecification
                {
                    DataSetId = childDataSet.Id,
                    FieldName = childDataSet.Fields.First(f => f.IsMain).Name,
                    SortDirection = SortDirection.Ascending
                }, token);

            return response;
        }

        var root = orgStructure.GetRootDataset();

        if (root is null)
        {
            throw new NotFoundException(_localizer["OrgStructureNotFound"]);
        }

        // foreignKeyDataSet is the data set at the far end of the first hop from the parent: the
        // relationship's child set when the hop runs toward a child, and its parent set otherwise.
        var first = shortestPathWithDs.First();

        var foreignKeyDataSet =
            first.Direction == Direction.Child ? first.Relationship.ChildDataSet : first.Relationship.ParentDataSet;

        // When the parent is the root, the query starts at the first-hop data set. It filters on
        // its linking field and inner-joins the parent through the first hop and the child through
        // the last hop.
        if (root.Id == parentDataSet.Id)
        {
            var last = shortestPathWithDs.Last();
            treeFilterSpecifications.Add(new TreeFilterSpecification
            {
                DataSetId = foreignKeyDataSet,
                Field = first.Direction == Direction.Child
                    ? first.Relationship.ChildFields.First()
                    : first.Relationship.ParentFields.First(),
                Operator = FilterOperator.Equals,
                Value = dto.DataSetIdValue
            });

            joinSpecifications.Add(new JoinSpecification
            {
                JoinDataSetId = parentDataSet.Id,
                JoinType = JoinTypes.Inner,
                Fields =
                [
                    new JoinFieldSpecification(first.Relationship.ParentFields.First(),
                        first.Relationship.ChildFields.First())
                ]
            });

            joinSpecifications.Add(new JoinSpecification
            {
                JoinDataSetId = childDataSet.Id,
                JoinType = JoinTypes.Inner,
                Fields =
                [
                    new JoinFieldSpecification(
                        last.Relationship.ParentFields.First(),
                        last.Relationship.ChildFields.First())
                ]
            });

            // The path from the first-hop data set to the data set after the child supplies the
            // subquery that reports whether the child rows have children. This step requires such
            // a next data set to exist.
            var cDataSet = orgStructure.GetNextHierarchicalDataSet(childDataSet);

            var sPathWithDs = orgStructure.FindShortestPathWithDetails(foreignKeyDataSet.Id, cDataSet!.Id);

            if (subQuerySpecifications.Count == 0)
            {
                subQuerySpecifications.Add(
                    SubQuerySpecification.BuildJoinSpecByDataSetRelation(sPathWithDs.First()));
            }

            // Results are sorted by the child data set's main field even though the query starts
            // at the first-hop data set, which has it through the join.
            var response = await BuildDataSetResponseAsync(foreignKeyDataSet, treeFilterSpecifications.ToArray(), subQuerySpecifications.ToArray(), joinSpecifications.ToArray(), orgStructure,
                new SortSpecification
                {
                    DataSetId = childDataSet.Id,
                    FieldName = childDataSet.Fields.First(f => f.IsMain).Name,
                    SortDirection = SortDirection.Ascending
                }, token);

            return response;
        }


        // The first filter picks the field of the first-hop data set whose relationship leads to
        // the root, and compares it with the request's OrgStructId.
        treeFilterSpecifications.Add(new TreeFilterSpecification
        {
            DataSetId = foreignKeyDataSet,
            Field = foreignKeyDataSet.Fields.First(v => v.ChildRelationships.FirstOrDefault(rel => rel.ParentDataSet.Id == root.Id) is not null),
            Operator = FilterOperator.Equals,
            Value = dto.OrgStructId
        });


        // The second filter picks the field whose relationship leads to the parent data set, and
        // compares it with the node's value.
        treeFilterSpecifications.Add(new TreeFilterSpecification
        {
            DataSetId = foreignKeyDataSet,
            Field = foreignKeyDataSet.Fields.First(v => v.ChildRelationships.FirstOrDefault(rel => rel.ParentDataSet.Id == parentDataSet.Id) is not null),
            Operator = FilterOperator.Equals,
            Value = dto.DataSetIdValue
        });


        // Every hop after the first adds an inner join to the data set at that hop's far end,
        // using all field pairs of its relationship.
        for (var i = 1; i < shortestPathWithDs.Count; i++)
        {
            var item = shortestPathWithDs[i];
            var itemChildDataSet = item.Direction == Direction.Child ? item.Relationship.ChildDataSet : item.Relationship.ParentDataSet;

            joinSpecifications.Add(new JoinSpecification
            {
                JoinDataSetId = itemChildDataSet.Id,
                JoinType = JoinTypes.Inner,
                Fields = DataSetFieldExtensions.BuildJoinFields(item.Relationship.ParentFields, item.Relationship.ChildFields)
            });
        }

        // This branch passes no subqueries, so the children-of-children checks come only from what
        // the tree service derives itself.
        var tableResponse = await BuildDataSetResponseAsync(foreignKeyDataSet, treeFilterSpecifications.ToArray(), [], joinSpecifications.ToArray(),
            orgStructure,
            new SortSpecification
            {
                DataSetId = childDataSet.Id,
                FieldName = childDataSet.Fields.First(f => f.IsMain).Name,
                SortDirection = SortDirection.Ascending
            }, token);

        return tableResponse;
    }

    /// <summary>
    /// Returns only the nested rows of a catalog node. If GetChildren is true or the catalog has no
    /// self relation, the result is empty.
    /// </summary>
    public async Task<IEnumerable<DataSetTreeItemDto>> GetCatalogTreeLeafAsync(
        GetChildDataRequestDto requestDto,
        CancellationToken cancellationToken)
    {
        var dataSet =
            await _dataSetService.GetDataSetByIdWithParentAndChildAndFieldsAsyncAsync(requestDto.DataSetId,
                cancellationToken);

        if (dataSet is null)
        {
            return [];
        }

        var orgStruct = new OrganizationalStructure
        {
            DataSets = [dataSet]
        };

        var childRelationship = !requestDto.GetChildren
            ? dataSet.ChildRelationships.FirstOrDefault(rel => rel.ChildDataSetId == dataSet.Id)
            : null;

        if (childRelationship is not null)
        {
            var filters = new[]
            {
            new TreeFilterSpecification
            {
                DataSetId = dataSet,
                Field = dataSet.Fields.First(v => v.IsForeignKey),
                Operator = FilterOperator.Equals,
                Value = requestDto.DataSetIdValue
            }
            };

            var subQueries = new[]
            {
            SubQuerySpecification.BuildJoinSpecByDataSetRelation(new OrganizationalStructureGraphDto(
                Direction.Child, childRelationship))
        };

            return await BuildDataSetResponseAsync(dataSet, filters, subQueries, [], orgStruct,
                new SortSpecification
                {
                    DataSetId = dataSet.Id,
                    FieldName = dataSet.Fields.First(f => f.IsMain).Name,
                    SortDirection = SortDirection.Ascending
                }, cancellationToken, DataSetType.Table);
        }

        return [];
    }

    /// <summary>
    /// Records which data set plays each role in an assignment table, and which junction foreign
    /// key field links to each role. It is filled by ResolveAssignmentTopology and consumed by
    /// GetEmployeeAssignmentsAsync.
    /// </summary>
    private readonly record struct AssignmentTopology(
        DataSet Junction,
        DataSet EmployeeDataSet,
        DataSet PositionDataSet,
        DataSet OrgUnitDataSet,
        DataSetField EmployeeFkField,
        DataSetField PositionFkField,
        DataSetField OrgUnitFkField);

    /// <summary>
    /// Runs the tree query with one sort and maps each row to a tree item. The mapping is deferred
    /// by Select, so it runs again every time the returned sequence is enumerated.
    /// </summary>
    private async Task<IEnumerable<DataSetTreeItemDto>> BuildDataSetResponseAsync(
        DataSet dataSet,
        TreeFilterSpecification[] filters,
        SubQuerySpecification[] subQuerySpecifications,
        JoinSpecification[] joins,
        OrganizationalStructure organizationalStructure,
        SortSpecification sortSpecification,
        CancellationToken token,
        DataSetType dataSetType = DataSetType.OrgStructure)
    {
        var db = await _tableManagementService.GetTreeDataAsync(
                dataSet,
                joins,
                subQuerySpecifications,
                [sortSpecification],
                filters,
                organizationalStructure,
                token,
                dataSetType);

        return db.Select(v =>
        {
            // For an additional table, each item is labelled with the joined non-additional data
            // set of highest DisplayOrder, and HaveSelfReferenceChildren is always false. At least
            // one such join is required here.
            if (dataSet.IsAdditionalTable)
            {
                var dataSetForResponse = joins
                    .Select(f => organizationalStructure.DataSets.First(x => x.Id == f.JoinDataSetId))
                    .Where(f => !f.IsAdditionalTable)
                    .MaxBy(f => f.DisplayOrder)!;

                return new DataSetTreeItemDto
                {
                    Id = dataSetForResponse.Id,
                    DataSetName = dataSetForResponse.Name,
                    Fields = dataSetForResponse.Fields
                        .OrderBy(f => f.DisplayOrder)
                        .Select(field => field.SanitizeDataSetField(dataSetForResponse.Name))
                        .ToList(),
                    Data = v.Where(d => d.Key is not ("HasSelfReferenceChildren" or "HasChildren")).ToDictionary(k => k.Key, d => d.Value?.ToString()),
                    HaveChildren = v.TryGetValue("HasChildren", out var haveChild) && Convert.ToBoolean(haveChild),
                    HaveSelfReferenceChildren = false
                };
            }
            // The two flag columns are removed from Data and converted with Convert.ToBoolean. A
            // missing flag column counts as false.
            var haveSelfRelationChildren = v.TryGetValue("HasSelfReferenceChildren", out var haveSelfReferenceChildren);
            return new DataSetTreeItemDto
            {
                Id = dataSet.Id,
                DataSetName = dataSet.Name,
                Fields = dataSet.Fields
                    .OrderBy(f => f.DisplayOrder)
                    .Select(field => field.SanitizeDataSetField(dataSet.Name))
                    .ToList(),
                Data = v.Where(d => d.Key is not ("HasSelfReferenceChildren" or "HasChildren")).ToDictionary(k => k.Key, d => d.Value?.ToString()),
                HaveChildren = v.TryGetValue("HasChildren", out var haveChildren) && Convert.ToBoolean(haveChildren),
                HaveSelfReferenceChildren = haveSelfRelationChildren && Convert.ToBoolean(haveSelfReferenceChildren)
            };
        });
    }

    /// <summary>
    /// Searches the org-structure data sets for the request value, then maps each hit with the
    /// profile's static mapper.
    /// </summary>
    public async Task<IEnumerable<SearchDataSetRowDto>> SearchData(SearchDataRequestDto requestDto,
        CancellationToken cancellationToken)
    {
        var orgStructure = await _orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(cancellationToken);
        var searchDataDto = await _tableManagementService.SearchDataInOrgStructDataSetAsync(orgStructure, requestDto.Value, cancellationToken);

        var result = searchDataDto
            .Select(searchDataDto => DataSetProfile.MapSearchDataDto(searchDataDto))
            .ToArray();

        return result;
    }

    /// <summary>
    /// Expands the org-structure tree to the requested depth. The first result is taken as the root
    /// data set, its rows with a null foreign key become top-level items, and BuildTree attaches
    /// the descendants of each one from all the results.
    /// </summary>
    public async Task<DataSetTreeItemDto[]> ExpandTreeToDepth(ExpandTreeToDepthRequest searchDataRequestDto, CancellationToken cancellationToken)
    {
        var orgStructure = await _orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(cancellationToken);

        var expandHelper = new ExpandTreeHelper(searchDataRequestDto);
        var expandData = await _tableManagementService.ExpandTreeToDepthAsync(orgStructure, expandHelper, cancellationToken);

        var result = expandData.ToArray();
        // First throws if the service returns no data sets.
        var root = result.First();

        var foreignKey = root.DataSet.Fields.First(v => v.IsForeignKey);
        var primaryKey = root.DataSet.Fields.First(v => v.IsPrimaryKey);

        // These service columns are removed from every item's Data.
        var excludeKeys = new HashSet<string>
        {
            "HasSelfReferenceChildren",
            "HasChildren",
            "PositionId",
            "OrgStructId"
        };

        var response = result
            .First().Data
            .Where(v =>
            {
                // Top-level rows are those with a null parent reference. The indexer throws
                // KeyNotFoundException if the row lacks the foreign key column.
                var data = v[foreignKey.BuildField(false)];
                return data == null;
            }).Select(value =>
            {
                var id = value[primaryKey.BuildField(false)];
                // IsSelected is true when the helper holds a key for the root data set whose value
                // equals this row's primary key as a string and that key is marked Expanded.
                var response = new DataSetTreeItemDto
                {
                    Id = root.DataSet.Id,
                    DataSetName = root.DataSet.Name,
                    Fields = root.DataSet.Fields.OrderBy(v => v.DisplayOrder).Select(@field => field.SanitizeDataSetField(root.DataSet.Name)).ToList(),
                    Data = value.Where(v => !excludeKeys.Contains(v.Key)).ToDictionary(k => k.Key, d => d.Value?.ToString()),
                    HaveChildren = value.TryGetValue("HasChildren", out var haveChildren) && Convert.ToBoolean(haveChildren),
                    HaveSelfReferenceChildren = value.TryGetValue("HasSelfReferenceChildren", out var haveSelfReferenceChildren) && Convert.ToBoolean(haveSelfReferenceChildren),
                    IsSelected = expandHelper.Keys[root.DataSet.Id].FirstOrDefault(v => id.ToString() == v.Value)?.Expanded ?? false
                };

                // BuildTree receives all root rows and every result set, so children can be found
                // on any level.
                DataSetTreeItemDto.BuildTree(response, root.Data.ToArray(), root.DataSet, result, orgStructure, expandHelper, excludeKeys);
                return response;
            }).ToArray();

        return response;
    }

    /// <summary>
    /// Returns 0 without an org structure. Each template has its own depth calculation, and any
    /// other template throws NotSupportedException.
    /// </summary>
    public async Task<int> GetMaxOrgStructTreeDepth(CancellationToken cancellationToken)
    {
        var orgStructure = await _orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(cancellationToken);

        if (orgStructure is null)
        {
            return 0;
        }

        return orgStructure.OrgStructureTemplate switch
        {
            OrgStructureTemplate.SimplePattern => await _tableManagementService.GetMaxSimpleOrgStructTreeDepth(orgStructure, cancellationToken),
            OrgStructureTemplate.FlexiblePattern => await _tableManagementService.GetMaxFlexibleOrgStructTreeDepth(orgStructure, cancellationToken),
            _ => throw new NotSupportedException()
        };
    }
}

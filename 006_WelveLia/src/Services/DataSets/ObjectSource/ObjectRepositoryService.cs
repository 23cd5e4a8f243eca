/*
 * Serves an object repository for a process map. It lists the data sets a user may pick objects
 * from for the map's notation and level, searches their main column, pages through one data set's
 * rows and checks whether a row key exists. Candidates come from two places: enabled object
 * sources of ordinary data sets joined to notation elements, and data sets tied to an org
 * structure paired with elements through OrgStructureSourcePairs. Candidates are kept only if
 * their element is enabled on the map's level and the user may read the data set. Rows are
 * returned as pairs of primary-key value and main-field text.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.Core.Permission;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.DTOs.DataSets.ObjectSource;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Extensions.DataSet;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Application.Specifications.DataSet;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.DataSets.ObjectSource;

public partial class ObjectRepositoryService : IObjectRepositoryService, IScopedService
{
    /// <summary>
    /// Computed once per process and matched by equality in CanViewOrgStructureAsync. This single
    /// permission decides access to every org-structure data set, instead of per-data-set access
    /// rules.
    /// </summary>
    private static readonly string PermissionToViewBusinessStructure =
        PermissionKeysHelper.GenerateKey(AccessRulesConstants.PermissionsKeys
            .ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsViewKey);

    private readonly PSDatabaseContext _dbContext;
    private readonly IAccessEvaluationService _accessEvaluationService;
    /// <summary>
    /// Used only by GetRowsAsync, which passes the user along and gets field metadata back. Search
    /// and existence checks go through _tableManagementService instead.
    /// </summary>
    private readonly IDataSetQueryFacade _dataSetQueryFacade;
    private readonly ITableManagementService _tableManagementService;
    private readonly IObjectSourceAvailability _availability;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly ILogger<ObjectRepositoryService> _logger;

    public ObjectRepositoryService(PSDatabaseContext dbContext, IAccessEvaluationService accessEvaluationService,
        IDataSetQueryFacade dataSetQueryFacade, ITableManagementService tableManagementService,
        IObjectSourceAvailability availability, IStringLocalizer<SharedResource> localizer,
        ILogger<ObjectRepositoryService> logger)
    {
        _dbContext = dbContext;
        _accessEvaluationService = accessEvaluationService;
        _dataSetQueryFacade = dataSetQueryFacade;
        _tableManagementService = tableManagementService;
        _availability = availability;
        _localizer = localizer;
        _logger = logger;
    }

    /// <summary>
    /// The candidates arrive already filtered by level and access and sorted by name. An unknown
    /// map id throws NotFoundException from LoadMapAsync.
    /// </summary>
    public async Task<IReadOnlyList<ObjectRepositorySourceDto>> GetSourcesForMapAsync(
        Guid mapId,
        UserDto user,
        CancellationToken cancellationToken = default)
    {
        var map = await LoadMapAsync(mapId, cancellationToken);
        var candidates = await LoadAvailableCandidatesAsync(map, user, cancellationToken);

        return candidates
            .Select(ToSourceDto)
            .ToList();
    }

    /// <summary>
    /// Blank search text returns an empty list before the map is loaded, so an unknown map id does
    /// not throw in that case. Sources whose search yields null (no match, unusable fields or a
    /// failed read) are left out instead of appearing as empty groups.
    /// </summary>
    public async Task<IReadOnlyList<ObjectRepositorySearchGroupDto>> SearchAsync(
        Guid mapId,
        UserDto user,
        string searchText,
        int limitPerSource,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return [];
        }

        var map = await LoadMapAsync(mapId, cancellationToken);
        var candidates = await LoadAvailableCandidatesAsync(map, user, cancellationToken);

        var groups = new List<ObjectRepositorySearchGroupDto>();
        foreach (var candidate in candidates)
        {
            // Each source is awaited before the next one starts, so the shared _dbContext is never
            // used by two operations at once, which an EF Core context does not support. Groups
            // therefore keep the name order of the candidates.
            var group = await SearchInSourceAsync(candidate, searchText, limitPerSource, cancellationToken);
            if (group is not null)
            {
                groups.Add(group);
            }
        }

        return groups;
    }

    /// <summary>
    /// Takes no user and runs no access check. It counts rows whose primary-key field equals
    /// rowKey. A missing data set, or one without a primary-key field, yields false instead of
    /// throwing.
    /// </summary>
    public async Task<bool> RowExistsAsync(
        Guid dataSetId,
        string rowKey,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(rowKey))
        {
            return false;
        }

        var dataSet = await _dbContext.DataSets
            .AsNoTracking()
            .Include(set => set.Fields)
            .FirstOrDefaultAsync(set => set.Id == dataSetId, cancellationToken);

        var primaryKeyField = dataSet?.Fields.FirstOrDefault(field => field.IsPrimaryKey);
        if (dataSet is null || primaryKeyField is null)
        {
            return false;
        }

        var keyFilter = new FilterSpecification
        {
            DataSetId = dataSetId,
            FieldName = primaryKeyField.Name,
            Operator = FilterOperator.Equal,
            Value = rowKey
        };

        // The data set type tells the table service which kind of storage to count in. A data set
        // linked to an org structure counts as OrgStructure, and every other data set counts as
        // Catalog.
        var dataSetType = IsOrgStructureDataSet(dataSet)
            ? DataSetType.OrgStructure
            : DataSetType.Catalog;

        var totalRecords = await _tableManagementService.GetTotalRecordsAsync(
            dataSetId,
            [keyFilter],
            dataSetType,
            cancellationToken);

        // Any count above zero means true, so duplicate keys still report existence.
        return totalRecords > 0;
    }

    /// <summary>
    /// Throws NotFoundException for an unknown id, AccessValidationException when the user may not
    /// view the data set, and BusinessValidationException when the data set lacks a main or
    /// primary-key field. Rows are sorted ascending by the main field and, when text is given,
    /// filtered on it with ILike.
    /// </summary>
    public async Task<ObjectRepositoryRowsDto> GetRowsAsync(
        Guid dataSetId,
        UserDto user,
        string? searchText,
        int pageNumber,
        int pageSize,
        CancellationToken cancellationToken = default)
    {
        var dataSet = await _dbContext.DataSets
            .AsNoTracking()
            .Include(set => set.Fields)
            .FirstOrDefaultAsync(set => set.Id == dataSetId, cancellationToken)
            ?? throw new NotFoundException(_localizer["NotFound"]);

        await EnsureCanViewAsync(dataSet, user, cancellationToken);

        var mainField = dataSet.Fields.FirstOrDefault(field => field.IsMain);
        var primaryKeyField = dataSet.Fields.FirstOrDefault(field => field.IsPrimaryKey);
        if (mainField is null || primaryKeyField is null)
        {
            throw new BusinessValidationException(_localizer["ObjectRepositorySourceIsNotUsable"]);
        }

        var hasSearchText = !string.IsNullOrWhiteSpace(searchText);
        // If the text cannot convert to the main field's type (for example letters against a
        // numeric main field), no query runs. An empty page with total 0 comes back, echoing the
        // requested page number and size.
        if (hasSearchText && !CanMainColumnMatch(mainField, searchText!))
        {
            return new ObjectRepositoryRowsDto(dataSetId, pageNumber, pageSize, 0, []);
        }

        var request = new DataSetDataRequestDto
        {
            PageNumber = pageNumber,
            PageSize = pageSize,
            DataSetType = IsOrgStructureDataSet(dataSet)
                ? DataSetType.OrgStructure
                : DataSetType.Catalog,
            Sorts =
            [
                new SortDto
                {
                    FieldName = mainField.Name,
                    Direction = "Ascending"
                }
            ],
            Filters = hasSearchText
                ? new List<FilterDto>
                {
                    new()
                    {
                        // searchText is passed to the facade unmodified.
                        FieldName = mainField.Name,
                        Operator = "ILike",
                        Value = searchText!
                    }
                }
                : []
        };

        var response = await _dataSetQueryFacade.GetDataAsync(dataSetId, request, user, cancellationToken);

        // Column keys are looked up in the response because row dictionary keys need not equal the
        // field names. See the DataSetDataResponseDto overload of ResolveColumnKey.
        var keyColumn = ResolveColumnKey(response, field => field.IsPrimaryKey);
        var mainColumn = ResolveColumnKey(response, field => field.IsMain);
        if (string.IsNullOrEmpty(keyColumn) || string.IsNullOrEmpty(mainColumn))
        {
            _logger.LogWarning(
                "Object repository rows are unusable for data set {DataSetId}: key column '{KeyColumn}', main column '{MainColumn}'",
                dataSetId,
                keyColumn,
                mainColumn);

            throw new BusinessValidationException(_localizer["ObjectRepositorySourceIsNotUsable"]);
        }

        // A row lacking either column yields an empty string for that value rather than failing.
        var rows = response.Data
            .Select(row => new ObjectRepositoryRowDto(
                row.GetValueOrDefault(keyColumn, string.Empty),
                row.GetValueOrDefault(mainColumn, string.Empty)))
            .ToList();

        // Paging values are taken from the response, so the caller sees what the facade actually
        // applied.
        return new ObjectRepositoryRowsDto(
            dataSetId,
            response.Pagination.PageNumber,
            response.Pagination.PageSize,
            response.Pagination.TotalRecords,
            rows);
    }

    private static ObjectRepositorySourceDto ToSourceDto(SourceCandidate candidate) => new(
        candidate.DataSetId,
        candidate.Name,
        candidate.IsSystem,
        candidate.NotationElementId,
        candidate.NotationElementName,
        candidate.NotationElementDisplayName);

    /// <summary>
    /// Returns null to drop a source from the results: missing fields, text not convertible to the
    /// main field, a database error, no matching rows, or unresolvable columns.
    /// </summary>
    private async Task<ObjectRepositorySearchGroupDto?> SearchInSourceAsync(
        SourceCandidate candidate,
        string searchText,
        int limitPerSource,
        CancellationToken cancellationToken)
    {
        var dataSet = await _dbContext.DataSets
            .AsNoTracking()
            .Include(set => set.Fields)
            .FirstOrDefaultAsync(set => set.Id == candidate.DataSetId, cancellationToken);

        var mainField = dataSet?.Fields.FirstOrDefault(field => field.IsMain);
        var keyField = dataSet?.Fields.FirstOrDefault(field => field.IsPrimaryKey);
        if (dataSet is null || mainField is null || keyField is null)
        {
            _logger.LogWarning(
                "Object repository search skipped data set {DataSetId}: main or key field is missing",
                candidate.DataSetId);
            return null;
        }

        if (!CanMainColumnMatch(mainField, searchText))
        {
            return null;
        }

        var dataSetType = IsOrgStructureDataSet(dataSet)
            ? DataSetType.OrgStructure
            : DataSetType.Catalog;

        // Materializing inside the try means database errors raised while enumerating are caught
        // as well.
        List<Dictionary<string, object>> materialized;
        try
        {
            // Page one is requested with limitPerSource + 1 rows; the extra row only signals
            // HasMore. With a limit of 5, six rows back keeps five and sets HasMore true, while
            // five rows back sets it false.
            IEnumerable<Dictionary<string, object>> rawRows = await _tableManagementService.GetDataAsync(
                dataSet.Id,
                [],
                [
                    new SortSpecification
                    {
                        DataSetId = dataSet.Id,
                        FieldName = mainField.Name,
                        SortDirection = SortDirection.Ascending
                    }
                ],
                [
                    new FilterSpecification
                    {
                        DataSetId = dataSet.Id,
                        FieldName = mainField.Name,
                        Operator = FilterOperator.ILike,
                        Value = searchText
                    }
                ],
                new PaginationSpecification
                {
                    PageNumber = 1,
                    PageSize = limitPerSource + 1
                },
                dataSetType,
                [],
                cancellationToken);

            materialized = rawRows.ToList();
        }
        catch (DbException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The when-filter lets a DbException propagate once cancellation was requested.
            // Otherwise the failing source is logged and skipped, so the other sources are still
            // searched.
            _logger.LogWarning(ex,
                "Object repository search skipped data set {DataSetId}: reading rows failed",
                candidate.DataSetId);
            return null;
        }

        // No matching rows means no group at all for this source.
        if (materialized.Count == 0)
        {
            return null;
        }

        // Keys are resolved against the first row only. Both resolutions fall back to the
        // sanitized full name, so an empty result here arises only from an empty full name.
        var keyColumn = ResolveColumnKey(materialized, dataSet, keyField);
        var mainColumn = ResolveColumnKey(materialized, dataSet, mainField);
        if (string.IsNullOrEmpty(keyColumn) || string.IsNullOrEmpty(mainColumn))
        {
            _logger.LogWarning(
                "Object repository search skipped data set {DataSetId}: columns are not resolvable",
                candidate.DataSetId);
            return null;
        }

        // Trims the probe row added to the page size; HasMore below compares the untrimmed count
        // with the limit.
        var rows = materialized
            .Take(limitPerSource)
            .Select(row => new ObjectRepositoryRowDto(
                ReadValue(row, keyColumn),
                ReadValue(row, mainColumn)))
            .ToList();

        return new ObjectRepositorySearchGroupDto(
            ToSourceDto(candidate),
            rows,
            HasMore: materialized.Count > limitPerSource);
    }

    /// <summary>
    /// A missing key or a null value both become an empty string. Any other value is converted with
    /// ToString.
    /// </summary>
    private static string ReadValue(IReadOnlyDictionary<string, object> row, string column) =>
        row.TryGetValue(column, out var value) ? value?.ToString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Projects only the notation and level that candidate loading needs. An unknown map throws
    /// NotFoundException.
    /// </summary>
    private async Task<MapContext> LoadMapAsync(Guid mapId, CancellationToken cancellationToken)
    {
        var context = await _dbContext.Maps
            .AsNoTracking()
            .Where(map => map.Id == mapId)
            .Select(map => new MapContext(map.Notation, map.Level))
            .FirstOrDefaultAsync(cancellationToken);

        return context ?? throw new NotFoundException(_localizer["NotFound"]);
    }

    /// <summary>
    /// Filters run in order: notation match, element enabled on the map level, then read access.
    /// Each empty result returns early, skipping the availability and access calls. OrderBy is
    /// stable, so candidates with equal names keep their loading order.
    /// </summary>
    private async Task<List<SourceCandidate>> LoadAvailableCandidatesAsync(
        MapContext map,
        UserDto user,
        CancellationToken cancellationToken)
    {
        var candidates = await LoadCandidatesAsync(map.Notation, cancellationToken);
        if (candidates.Count == 0)
        {
            return [];
        }

        var enabledElementIds = await _availability.GetEnabledElementIdsOnLevelAsync(map.Level, cancellationToken);
        candidates = candidates
            .Where(candidate => enabledElementIds.Contains(candidate.NotationElementId))
            .ToList();
        if (candidates.Count == 0)
        {
            return [];
        }

        var allowedIds = await FilterReadableDataSetsAsync(candidates, user, cancellationToken);

        return candidates
            .Where(candidate => allowedIds.Contains(candidate.DataSetId))
            .OrderBy(candidate => candidate.Name)
            .ToList();
    }

    /// <summary>
    /// Ordinary sources must be enabled and not linked to an org structure. A candidate is produced
    /// per pair of source and notation element whose notation name matches case-insensitively, so
    /// one data set can appear several times with different elements. The right side is lowered in
    /// memory with ToLowerInvariant, and the left side is lowered by the query through ToLower.
    /// </summary>
    private async Task<List<SourceCandidate>> LoadCandidatesAsync(string notation, CancellationToken cancellationToken)
    {
        var notationName = notation.ToLowerInvariant();

        var candidates = await _dbContext.DataSetObjectSources
            .AsNoTracking()
            .Where(source => source.IsEnabled && source.DataSet.OrgStructureId == null)
            .SelectMany(source => source.NotationElements, (source, pair) => new { source, pair })
            .Where(item => item.pair.Notation.Name.ToLower() == notationName)
            .Select(item => new SourceCandidate(
                item.source.DataSetId,
                item.source.DataSet.Name,
                IsSystem: false,
                item.pair.NotationElementId,
                item.pair.NotationElement.Name,
                item.pair.NotationElement.DisplayName))
            .ToListAsync(cancellationToken);

        // Org-structure candidates are appended after the ordinary ones; the final ordering is
        // applied by LoadAvailableCandidatesAsync.
        candidates.AddRange(await LoadOrgStructureCandidatesAsync(notationName, cancellationToken));
        return candidates;
    }

    /// <summary>
    /// Returns nothing when the org-structure source is switched off, before any query runs.
    /// </summary>
    private async Task<List<SourceCandidate>> LoadOrgStructureCandidatesAsync(
        string notationName,
        CancellationToken cancellationToken)
    {
        if (!_availability.IsOrgStructureSourceEnabled())
        {
            return [];
        }

        var dataSets = await _dbContext.DataSets
            .AsNoTracking()
            .Where(dataSet => dataSet.OrgStructureId != null)
            .Select(dataSet => new
            {
                dataSet.Id,
                dataSet.Name,
                dataSet.DisplayOrder
            })
            .ToListAsync(cancellationToken);

        if (dataSets.Count == 0)
        {
            return [];
        }

        var availableElementIds = await _availability.GetAvailableElementIdsByNotationIdAsync(cancellationToken);
        var elementCandidates = await _availability.GetEnabledElementCandidatesAsync(cancellationToken);

        // Each org-structure data set gets a candidate for every pair that is actual and whose
        // notation name matches, passing its DisplayOrder and empty instance counts. These
        // candidates are marked IsSystem so access checks treat them through the permission.
        return dataSets
            .SelectMany(dataSet =>
                OrgStructureSourcePairs.Select(dataSet.DisplayOrder, elementCandidates, availableElementIds,
                        ObjectSourceInstanceCounts.Empty)
                    .Where(pair => pair.IsActual && pair.NotationName.ToLowerInvariant() == notationName)
                    .Select(pair => new SourceCandidate(
                        dataSet.Id,
                        dataSet.Name,
                        IsSystem: true,
                        pair.NotationElementId,
                        pair.NotationElementName,
                        pair.NotationElementDisplayName)))
            .ToList();
    }

    /// <summary>
    /// Returns the readable data set ids. Ordinary ids are deduplicated and checked in one
    /// access-rule call, passed as strings. Org-structure ids are allowed all together or not at
    /// all, depending on the single view permission.
    /// </summary>
    private async Task<HashSet<Guid>> FilterReadableDataSetsAsync(
        IReadOnlyCollection<SourceCandidate> candidates,
        UserDto user,
        CancellationToken cancellationToken)
    {
        var allowed = new HashSet<Guid>();
        var userDataSetIds = candidates
            .Where(candidate => !candidate.IsSystem)
            .Select(candidate => candidate.DataSetId)
            .Distinct()
            .ToList();

        if (userDataSetIds.Count > 0)
        {
            var readableUserIds = await _accessEvaluationService.FilterReadableResources<Guid>(
                user,
                AccessRuleResourceType.DataSet,
                userDataSetIds.Select(id => id.ToString()),
                isTreeOperation: false, cancellationToken: cancellationToken);

            allowed.UnionWith(readableUserIds);
        }

        // The permission lookup runs only when at least one org-structure candidate exists.
        if (candidates.Any(candidate => candidate.IsSystem) &&
            await CanViewOrgStructureAsync(user, cancellationToken))
        {
            allowed.UnionWith(candidates.Where(candidate => candidate.IsSystem).Select(candidate => candidate.DataSetId));
        }

        return allowed;
    }

    /// <summary>
    /// Applies the same split as FilterReadableDataSetsAsync to a single data set, throwing
    /// AccessValidationException instead of filtering.
    /// </summary>
    private async Task EnsureCanViewAsync(
        DataSet dataSet,
        UserDto user,
        CancellationToken cancellationToken)
    {
        if (IsOrgStructureDataSet(dataSet))
        {
            if (!await CanViewOrgStructureAsync(user, cancellationToken))
            {
                throw new AccessValidationException(_localizer["AccessDenied"]);
            }
        }
        else
        {
            var readableIds = await _accessEvaluationService.FilterReadableResources<Guid>(
                user,
                AccessRuleResourceType.DataSet,
                [dataSet.Id.ToString()],
                isTreeOperation: false, cancellationToken: cancellationToken);

            if (!readableIds.Contains(dataSet.Id))
            {
                throw new AccessValidationException(_localizer["AccessDenied"]);
            }
        }
    }

    /// <summary>
    /// The predicate narrows the lookup to the one key, and Contains then confirms it was granted.
    /// </summary>
    private async Task<bool> CanViewOrgStructureAsync(UserDto user, CancellationToken cancellationToken)
    {
        var permissions = await _accessEvaluationService.GetPermissions(
            user,
            permission => permission == PermissionToViewBusinessStructure,
            cancellationToken);

        return permissions.Contains(PermissionToViewBusinessStructure);
    }

    /// <summary>
    /// Picks, from the first row's keys, the longest one that is an ordinal prefix of the sanitized
    /// full field name. For keys "Name" and "Name_a" against full name "Name_ab", "Name_a" wins.
    /// With no rows or no matching key, MaxBy yields null and the full name itself is returned.
    /// </summary>
    private static string ResolveColumnKey(
        List<Dictionary<string, object>> rows,
        DataSet dataSet,
        DataSetField field)
    {
        var fullName = field.SanitizeDataSetField(dataSet.Name).Name;
        return rows.FirstOrDefault()?.Keys
                   .Where(key => fullName.StartsWith(key, StringComparison.Ordinal))
                   .MaxBy(key => key.Length)
               ?? fullName;
    }

    /// <summary>
    /// The field name comes from the response's field metadata matched by predicate. An empty
    /// string is returned when no field matches, which GetRowsAsync treats as unusable. Otherwise
    /// keys are resolved by the same longest-prefix rule as the other overload.
    /// </summary>
    private static string ResolveColumnKey(
        DataSetDataResponseDto data,
        Func<DataSetFieldDto, bool> predicate)
    {
        var fieldName = data.Fields.FirstOrDefault(predicate)?.Name;
        if (string.IsNullOrEmpty(fieldName))
        {
            return string.Empty;
        }

        return data.Data.FirstOrDefault()?.Keys
                   .Where(key => fieldName.StartsWith(key, StringComparison.Ordinal))
                   .MaxBy(key => key.Length)
               ?? fieldName;
    }

    /// <summary>
    /// Used as a pre-check so a search value the main field cannot hold skips the query instead of
    /// sending it.
    /// </summary>
    private bool CanMainColumnMatch(DataSetField mainField, string searchText) =>
        _tableManagementService.CanConvertValue(mainField, searchText);

    /// <summary>
    /// Notation selects the candidate sources, and Level selects which notation elements are
    /// enabled.
    /// </summary>
    private sealed record MapContext(string Notation, int Level);

    /// <summary>
    /// IsSystem marks candidates built from org-structure data sets. The same DataSetId can occur
    /// once per notation element.
    /// </summary>
    private sealed record SourceCandidate(
        Guid DataSetId,
        string Name,
        bool IsSystem,
        int NotationElementId,
        string NotationElementName,
        string NotationElementDisplayName);

    // A data set that belongs to an org structure is one of its tables.
    private static bool IsOrgStructureDataSet(DataSet dataSet) => dataSet.OrgStructureId != null;
}

/*
 * Declares the read-side contract for data sets. It lists and describes data sets, reads their
 * rows, and serves org-structure and catalog trees. It also reports record dependencies and
 * related org-structure data. Several members take a UserDto with the request, so a result can
 * depend on who asks. Each tree comes in two calls: a root call, then a leaf call taking a
 * GetChildDataRequestDto, so a client can load the top level first and expand nodes later. It also
 * carries one write, CreateOrUpdateTagsAsync, which has the same parameters as the method of that
 * name on IDataSetService.
 */
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Domain.Common.Enums;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;

namespace WelveLia.Application.Interfaces.DataSets;

public interface IDataSetQueryFacade
{
    Task<List<DataSetStructureDto>> GetAllDatasetsAsync(DataSetType dataSetType, UserDto user, CancellationToken cancellationToken);

    Task<DataSetStructureDto> GetDatasetStructureAsync(Guid id, UserDto user, CancellationToken cancellationToken);

    Task<DataSetDataResponseDto> GetDataAsync(
        Guid id,
        DataSetDataRequestDto request,
        UserDto user,
        CancellationToken cancellationToken);

    Task<DataSetDataResponseDto> GetCatalogDataWithPinnedRowsAsync(
        Guid catalogId,
        CatalogDataWithPinnedRowsRequestDto request,
        UserDto user,
        CancellationToken cancellationToken);

    Task<List<DataSetTagDto>> GetTagsAsync(CancellationToken cancellationToken);

    Task CreateOrUpdateTagsAsync(
        List<int> removeTagIds,
        List<string> tagNamesForAdd,
        List<TagDto> tagsForUpdate,
        CancellationToken cToken);

    Task<bool> ValidatePaths(IReadOnlyCollection<Dictionary<Guid, string>> paths, CancellationToken cancellationToken);

    /// <summary>
    /// Takes the same DataSetDataRequestDto as GetDataAsync. Unlike most members here, its token
    /// has a default.
    /// </summary>
    Task<int> GetTotalRecordsInDatasetAsync(Guid id, DataSetDataRequestDto request, CancellationToken cancellationToken = default);
	/// <summary>
	/// Takes and returns the same shape, a Guid-keyed map of OrgStructurePropertyDto lists.
	/// </summary>
	Task<Dictionary<Guid, List<OrgStructurePropertyDto>>> RefreshOrgStructNamesAsync(
    Dictionary<Guid, List<OrgStructurePropertyDto>> propertiesWithSelections,
    CancellationToken ct);
	/// <summary>
	/// List form of RefreshOrgStructNamesAsync, for values that are not grouped under a Guid key.
	/// </summary>
	Task<List<OrgStructurePropertyDto>> RefreshOrgStructNamesForValuesAsync(
    List<OrgStructurePropertyDto> values,
    CancellationToken ct);

    Task<IEnumerable<DataSetTreeItemDto>> GetOrgStructureRootTreeDataAsync(CancellationToken cancellationToken);

    Task<IEnumerable<DataSetTreeItemDto>> GetOrgStructureTreeLeafAsync(GetChildDataRequestDto requestDto, CancellationToken cancellationToken);

    Task<IEnumerable<SearchDataSetRowDto>> SearchData(SearchDataRequestDto searchDataRequestDto,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns an array, while the root and leaf tree methods return IEnumerable.
    /// </summary>
    Task<DataSetTreeItemDto[]> ExpandTreeToDepth(ExpandTreeToDepthRequest searchDataRequestDto,
        CancellationToken cancellationToken);

    /// <summary>
    /// The result is nullable, so callers must handle getting no skeleton back.
    /// </summary>
    Task<OrgStructureDto?> GetOrgStructureSkeletonAsync(CancellationToken cancellationToken);

    Task<OrgStructRelationsAndDatasetsResponse> GetOrgStructureDatasetsAndRelations(CancellationToken cancellationToken);

    /// <summary>
    /// Takes property templates along with the catalog properties and returns the result grouped by
    /// Guid.
    /// </summary>
    Task<Dictionary<Guid, List<CatalogPropertyDto>>> GetCatalogPropertiesAsync(
        List<CatalogPropertyWithPropertyMetaData> catalogPropertiesDto,
        List<PropertyTemplate> propertyTemplates,
        CancellationToken cToken);

    /// <summary>
    /// Catalog counterpart of RefreshOrgStructNamesForValuesAsync that also takes a
    /// propertyTemplateId.
    /// </summary>
    Task<List<CatalogPropertyDto>> RefreshCatalogValuesForValuesAsync(
    List<CatalogPropertyDto> values, int propertyTemplateId,
    CancellationToken ct);

    Task<bool> IsDataSetExistByNameAsync(string name, CancellationToken cancellationToken);

    Task<IEnumerable<DataSetTreeItemDto>> GetCatalogRootTreeDataAsync(
    Guid dataSetId, CancellationToken cancellationToken);

    Task<IEnumerable<DataSetTreeItemDto>> GetCatalogTreeLeafAsync(
        GetChildDataRequestDto requestDto, CancellationToken cancellationToken);

    /// <summary>
    /// recordId is a string, so a single key of any type is passed as text. For composite keys,
    /// GetRelatedOrgStructDataByCompositeKeyAsync takes a column-to-value dictionary instead.
    /// </summary>
    Task<DataSetRecordDependencyDto[]> GetRecordDependenciesAsync(Guid dataSetId, string recordId,
        DataSetType dataSetType, CancellationToken cancelToken);

    Task<bool> HasAnyDependenciesInDataSetAsync(Guid dataSetId, DataSetType dataSetType,
        CancellationToken cancelToken);

    Task<DataSetRelatedOrgStructDto[]> GetRelatedOrgStructDataAsync(Guid dataSetId, string recordId,
        DataSetType dataSetType, CancellationToken cancelToken);

    Task<DataSetRelatedOrgStructDto[]> GetRelatedOrgStructDataByCompositeKeyAsync(Guid additionalDataSetId,
        Dictionary<string, string> compositeKey, CancellationToken cancelToken);

    Task<int> GetMaxOrgStructTreeDepth(CancellationToken cancellationToken);

    /// <summary>
    /// Returns one tuple per result: a Pk plus a nullable FormattedName and LeaderName. Callers
    /// must allow either name to be null.
    /// </summary>
    Task<IReadOnlyList<(string Pk, string? FormattedName, string? LeaderName)>> GetEmployeeAssignmentsAsync(
        string[] employeePks, CancellationToken cancellationToken);
}

/*
 * Declares a lower-level data set contract that works with DataSet domain entities and raw values
 * rather than request DTOs. It covers data set create, update and delete, loading with different
 * amounts of related data, value checks, row changes and tags. Unlike IDataSetFacade,
 * CreateDataSetAsync here takes an already built DataSet and returns nothing. The three getters
 * return a nullable DataSet, so callers must handle null.
 */
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Application.Interfaces.DataSets;

public interface IDataSetService
{
    Task CreateDataSetAsync(DataSet dataSet, DataSetType dataSetType, CancellationToken token);

    Task UpdateDataSetAsync(DataSetUpdateModelDto updateRequest, DataSetType dataSetType, CancellationToken token);

    Task DeleteDataSetAsync(Guid dataSetId, DataSetType dataSetType, CancellationToken token);

    Task<DataSet?> GetDataSetByIdAsync(Guid dataSetId, CancellationToken token);

    Task<DataSet?> GetDataSetByIdWithParentAndChildAndFieldsAsyncAsync(Guid dataSetId, CancellationToken token);

    Task<IEnumerable<DataSet>> GetAllDataSetsAsync(DataSetType dataSetType, CancellationToken token);

    Task<DataSet?> GetDataSetWithFieldsAsync(Guid dataSetId, CancellationToken token);

    /// <summary>
    /// value is typed object, so a value of any column type can be checked against the field named
    /// by fieldId within dataSetId.
    /// </summary>
    Task<bool> CheckIsUniqueValue(Guid dataSetId, Guid fieldId, object value, DataSetType dataSetType, CancellationToken cancellationToken);

    /// <summary>
    /// No data set id goes with the composite key. The column-to-value dictionary is the only input
    /// besides the token.
    /// </summary>
    Task<bool> CheckIsUniqueCompositePrimaryKeyValue(Dictionary<string, object> compositeKey, CancellationToken cancellationToken);

    Task<bool> CheckReferenceCompositeForeignKeyValueExist(Dictionary<string, object> compositeKey, CancellationToken cancellationToken);

    Task<bool> CheckReferenceKeyExist(Guid fieldId, object value, DataSetType dataSetType, CancellationToken cancellationToken);

    Task<bool> CheckCycleRelation(Guid fieldId, object value, object currentRowId, DataSetType dataSetType, CancellationToken cancellationToken);

    Task AddRowsAsync(
        Guid dataSetId,
        List<Dictionary<string, object>> rowsData,
        DataSetType dataSetType,
        CancellationToken token);

    /// <summary>
    /// oldPrimaryKeys is a list of string-valued key dictionaries passed alongside rowsData.
    /// </summary>
    Task UpdateRowsAsync(
        Guid dataSetId,
        List<Dictionary<string, object>> rowsData,
        DataSetType dataSetType,
        List<Dictionary<string, string>> oldPrimaryKeys,
        CancellationToken token);

    /// <summary>
    /// Rows here are named by string record ids. DeleteCompositePkRowsAsync takes key dictionaries
    /// instead.
    /// </summary>
    Task DeleteRowsAsync(
        Guid dataSetId,
        List<string> recordIds,
        DataSetType dataSetType,
        CancellationToken token);

    Task DeleteAllRowsAsync(
        Guid dataSetId,
        DataSetType dataSetType,
        CancellationToken token);

    Task DeleteCompositePkRowsAsync(Guid dataSetId, List<Dictionary<string, string>> keysToDelete, CancellationToken token);

    /// <summary>
    /// Returns DataSetTag entities, while IDataSetQueryFacade.GetTagsAsync returns DataSetTagDto.
    /// </summary>
    Task<List<DataSetTag>> GetTagsAsync(CancellationToken cToken);

    Task CreateOrUpdateTagsAsync(
        List<int> removeTagIds, 
        List<string> tagNamesForAdd, 
        List<TagDto> tagsForUpdate, 
        CancellationToken cToken);
}

using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Application.Specifications.DataSet;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;

namespace WelveLia.Application.Interfaces.TableManagement;

/// <summary>
/// Creates and changes the tables behind data sets, their rows and relationships. It also queries
/// organisational structure trees. Most members take a DataSetType that selects which kind of table
/// they act on.
/// </summary>
public interface ITableManagementService
{
    /// <summary>
    /// The token is optional here, unlike on the other members.
    /// </summary>
    Task InitializeAsync(CancellationToken cToken = default);

    /// <summary>
    /// Creates the table for dataSet as the given DataSetType.
    /// </summary>
    Task CreateTableAsync(DataSet dataSet, DataSetType dataSetType, CancellationToken cToken);

    /// <summary>
    /// Applies tableChanges to the existing table of dataSetId.
    /// </summary>
    Task UpdateTableAsync(TableChangesDto tableChanges, Guid dataSetId, DataSetType dataSetType, CancellationToken cToken);

    Task DeleteTableAsync(Guid dataSetId, DataSetType dataSetType, CancellationToken cToken);

    /// <summary>
    /// Takes no data set id, so it acts on one property table rather than a per-data-set one.
    /// </summary>
    Task DeletePropertyTableAsync(CancellationToken cToken);

    /// <summary>
    /// Each dictionary holds the values of one row.
    /// </summary>
    Task InsertRowsAsync(Guid dataSetId, List<Dictionary<string, object>> rowsData, DataSetType dataSetType, CancellationToken cToken);

    /// <summary>
    /// oldPrimaryKeys holds key values as strings from before the update, while rowsData holds the
    /// new values as objects.
    /// </summary>
    Task UpdateRowsAsync(Guid dataSetId, List<Dictionary<string, object>> rowsData, DataSetType dataSetType, List<Dictionary<string, string>> oldPrimaryKeys, CancellationToken cToken);

    /// <summary>
    /// Deletes by single string record ids. Rows with a composite key go through
    /// DeleteCompositePkRowsAsync.
    /// </summary>
    Task DeleteRowsAsync(Guid dataSetId, List<string> recordIds, DataSetType dataSetType, CancellationToken cToken);

    /// <summary>
    /// Removes every row of the data set. DeleteTableAsync removes the table itself.
    /// </summary>
    Task DeleteAllRowsAsync(Guid dataSetId, DataSetType dataSetType, CancellationToken cToken);

    /// <summary>
    /// Takes no DataSetType, unlike the single-key delete. Each dictionary is one composite key.
    /// </summary>
    Task DeleteCompositePkRowsAsync(Guid dataSetId, List<Dictionary<string, string>> keysToDelete, CancellationToken cToken);
    
    Task AddRelationshipAsync(DataSetRelationship relationship, DataSetType dataSetType, CancellationToken cToken);

    Task RemoveRelationshipAsync(DataSetRelationship relationship, DataSetType dataSetType, CancellationToken cToken);

    /// <summary>
    /// Takes the participating fields explicitly and, unlike the other relationship methods, no
    /// DataSetType.
    /// </summary>
    Task AddCompositeForeignKeyAsync(DataSetRelationship relation, List<DataSetField> fields, CancellationToken cToken);

    /// <summary>
    /// Joins, sorting, filters and pagination may all be null, but pinnedIds is not nullable.
    /// </summary>
    Task<IEnumerable<Dictionary<string, object>>> GetDataAsync(Guid baseDataSetId, JoinSpecification[]? joins, SortSpecification[]? sortSpecifications, FilterSpecification[]? filterSpecifications, PaginationSpecification? pagination, DataSetType dataSetType, string[] pinnedIds, CancellationToken cToken);

    /// <summary>
    /// Unlike GetDataAsync, takes the DataSet itself and defaults to DataSetType.Definition. The
    /// token comes before that optional argument.
    /// </summary>
    Task<IEnumerable<Dictionary<string, object>>> GetTreeDataAsync(DataSet baseDataSet, JoinSpecification[]? joins, SubQuerySpecification[]? subQueries, SortSpecification[]? sortSpecifications, TreeFilterSpecification[]? filterSpecifications, OrganizationalStructure organizationalStructure, CancellationToken cToken, DataSetType dataSetType = DataSetType.Definition);
    
    /// <summary>
    /// values is keyed by int. Each entry is a list of paths, and each path is a list of Guid and
    /// string pairs.
    /// </summary>
    Task ChangeTreePropertyAsync(OrganizationalStructure organizationalStructure, Dictionary<int, List<List<KeyValuePair<Guid, string>>>> values, CancellationToken cToken);
    
    /// <summary>
    /// Keyed by int property ids. RefreshOrgStructNamesAsync uses Guid keys for the same kind of
    /// path data.
    /// </summary>
    Task<Dictionary<int, List<TreePropertyDto>>> GetTreePropertyLegacyAsync(OrganizationalStructure organizationalStructure, int[] propertyId, CancellationToken cToken);
    
    /// <summary>
    /// Обновляет кэш названий путей организационной структуры для выбранных свойств.
    /// </summary>
    /// <param name="orgStructure">Организационная структура.</param>
    /// <param name="propertySelections">Выбранные пути по свойствам.</param>
    /// <param name="ct">CancellationToken.</param>
    Task<Dictionary<Guid, List<TreePropertyDto>>> RefreshOrgStructNamesAsync(OrganizationalStructure orgStructure, Dictionary<Guid, List<List<KeyValuePair<Guid, string>>>> propertySelections, CancellationToken ct);
    
    /// <summary>
    /// Проверяет пути организационной структуры.
    /// </summary>
    Task<HashSet<int>> ValidateOrgStructPathsAsync(OrganizationalStructure orgStructure, IReadOnlyList<List<KeyValuePair<Guid, string>>> paths, CancellationToken ct);
    
    Task<IEnumerable<SearchDataDto>> SearchDataInOrgStructDataSetAsync(OrganizationalStructure organizationalStructure, string searchText, CancellationToken cToken);
    
    /// <summary>
    /// Разворачивает организационную структуру до указанной глубины.
    /// </summary>
    /// <param name="organizationalStructure">Организационная структура.</param>
    /// <param name="expandHelper">Параметры разворачивания.</param>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Плоский список развёрнутых вершин дерева.</returns>
    Task<IEnumerable<ExpandTreeToDepthDto>> ExpandTreeToDepthAsync(OrganizationalStructure organizationalStructure,
        ExpandTreeHelper expandHelper, CancellationToken cToken);

    /// <summary>
    /// Checks whether value is unique in the given field of the data set.
    /// </summary>
    Task<bool> CheckDataSetIsUniqueValueAsync(Guid dataSetId, Guid fieldId, object value, DataSetType dataSetType, CancellationToken cToken);

    /// <summary>
    /// No data set id or DataSetType is passed, only the composite key.
    /// </summary>
    Task<bool> CheckIsUniqueCompositePrimaryKeyValue(Dictionary<string, object> compositeKey, CancellationToken cancellationToken);

    Task<bool> CheckReferenceCompositeForeignKeyValueExist(Dictionary<string, object> compositeKey, CancellationToken cancellationToken);

    /// <summary>
    /// Checks that value exists as a referenced key for the field.
    /// </summary>
    Task<bool> CheckReferenceKeyExistDataSet(Guid fieldId, object value, DataSetType dataSetType, CancellationToken cancellationToken);

    /// <summary>
    /// Checks whether giving currentRowId this value in the field would form a reference cycle.
    /// </summary>
    Task<bool> CheckCycleRelation(Guid fieldId, object value, object currentRowId, DataSetType dataSetType, CancellationToken cancellationToken);

    /// <summary>
    /// Takes filters but no joins or pagination, so the count follows the filters alone.
    /// </summary>
    Task<int> GetTotalRecordsAsync(Guid baseDataSetId, FilterSpecification[]? filterSpecifications, DataSetType dataSetType, CancellationToken cancellationToken);

    object ConvertValue(DataSetField field, object value);
    
    /// <summary>
    /// Lets callers test a value before calling ConvertValue.
    /// </summary>
    bool CanConvertValue(DataSetField field, object value);

    /// <summary>
    /// Получение свойств каталога в соответствии с запросами.
    /// </summary>
    /// <param name="propertyRequestDto">Запросы с указанием свойств каталогов.</param>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Возвращает словарь, где ключ id каталога, а значение свойства каталога.</returns>
    Task<Dictionary<Guid, List<CatalogPropertyDto>>> GetCatalogPropertiesAsync(
        List<CatalogPropertyRequestDto2> propertyRequestDto, CancellationToken cToken);

    /// <summary>
    /// Получить зависимости записи из набора данных.
    /// </summary>
    /// <param name="dataSetId">Идентификатор набора данных.</param>
    /// <param name="recordId">Идентификатор записи.</param>
    /// <param name="dataSetType">Тип записи.</param>
    /// <param name="matchByBusinessRoleId">Сопоставлять ли зависимости по идентификатору бизнес-роли.</param>
    /// <param name="cancelToken">Отмена исполнения.</param>
    /// <returns>Зависимости.</returns>
    Task<DataSetRecordDependencyDto[]> GetRecordDependenciesAsync(Guid dataSetId, string recordId, DataSetType dataSetType, bool matchByBusinessRoleId, CancellationToken cancelToken);

    /// <summary>
    /// Проверяет, есть ли хоть одна строка в таблице набора данных с хотя бы одной привязанной к ней ссылкой.
    /// </summary>
    /// <param name="dataSetId">Идентификатор набора данных.</param>
    /// <param name="dataSetType">Тип набора данных.</param>
    /// <param name="cancelToken">Отмена исполнения.</param>
    /// <returns>True, если хотя бы одна ссылка привязана к какой-либо строке набора.</returns>
    Task<bool> HasAnyDependenciesInDataSetAsync(Guid dataSetId, DataSetType dataSetType, CancellationToken cancelToken);

    /// <summary>
    /// Проверяет, есть ли хоть один путь УСК, ссылающийся на бизнес-роль.
    /// </summary>
    /// <param name="cancelToken">Отмена исполнения.</param>
    /// <returns>True, если хотя бы один путь УСК имеет привязку к роли.</returns>
    Task<bool> HasAnyBusinessRoleDependencyAsync(CancellationToken cancelToken);

    /// <summary>
    /// Возвращает все полные пути уровней УСК, ссылающиеся на указанный набор данных.
    /// </summary>
    /// <param name="dataSetId">Идентификатор набора данных.</param>
    /// <param name="dataSetType">Тип записи.</param>
    /// <param name="cancelToken">Отмена исполнения.</param>
    /// <returns>Список путей.</returns>
    Task<List<List<KeyValuePair<Guid, string>>>> GetOrgStructPathsReferencingDataSetAsync(Guid dataSetId, DataSetType dataSetType, CancellationToken cancelToken);

    /// <summary>
    /// Получить все УСК, к которым привязана запись набора данных.
    /// </summary>
    /// <param name="dataSetId">Идентификатор набора данных.</param>
    /// <param name="recordId">Идентификатор записи.</param>
    /// <param name="dataSetType">Тип записи.</param>
    /// <param name="cancelToken">Отмена исполнения.</param>
    /// <returns>Связанные УСК.</returns>
    Task<DataSetRelatedOrgStructDto[]> GetRelatedOrgStructDataAsync(Guid dataSetId, string recordId, DataSetType dataSetType, CancellationToken cancelToken);

    /// <summary>
    /// Получает все УСК, ссылающиеся на запись набора данных, заданную составным ключом.
    /// </summary>
    /// <param name="orgStructure">Организационная структура.</param>
    /// <param name="additionalDataSetId">Идентификатор дополнительного набора данных.</param>
    /// <param name="compositeKey">Составной ключ записи.</param>
    /// <param name="cancelToken">Отмена исполнения.</param>
    /// <returns>Связанные УСК.</returns>
    Task<DataSetRelatedOrgStructDto[]> GetRelatedOrgStructDataByCompositeKeyAsync(
        OrganizationalStructure orgStructure,
        Guid additionalDataSetId,
        Dictionary<string, string> compositeKey,
        CancellationToken cancelToken);

    /// <summary>
    /// Возвращает максимальное количество уровней (УСК) внутри структуры.
    /// </summary>
    /// <param name="structure">Организационная структура.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Максимальное число уровней или 0 (если таблица пустая).</returns>
    Task<int> GetMaxFlexibleOrgStructTreeDepth(OrganizationalStructure structure, CancellationToken cancellationToken);
    
    /// <summary>
    /// Возвращает максимальную глубину дерева простой организационной структуры.
    /// </summary>
    /// <param name="structure">Организационная структура.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Максимальная глубина дерева.</returns>
    Task<int> GetMaxSimpleOrgStructTreeDepth(OrganizationalStructure structure, CancellationToken cancellationToken);
    }

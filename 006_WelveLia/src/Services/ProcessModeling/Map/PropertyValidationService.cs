/*
 * Checks the properties saved on BPMN diagram nodes against the current state of their external
 * sources: catalog rows in data sets, org-structure records, stored files and property templates.
 * ValidatePropertiesAsync runs four independent checks one after another and packs their results
 * into a single result DTO. Each check flattens the relevant values of every property into
 * per-entry contexts and loads the current data in bulk: data sets, files and templates from the
 * database context, and catalog rows and org-structure names through the injected services. It
 * then sorts each entry into missing-source, missing-record, changed-value or template-mismatch
 * lists. Entries whose source cannot be checked are skipped and not reported.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.DTOs.ProcessModeling.Validation;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.ProcessModeling.Map;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;


namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Сервис валидации свойств узлов BPMN схемы.
/// Проверяет актуальность данных из внешних источников:
/// - DataSets (справочники)
/// - OrgStructures (организационная структура)
/// - Files (файлы в хранилище)
/// - PropTemplates (шаблоны свойств узлов)
/// </summary>
public sealed class PropertyValidationService : IPropertyValidationService
{
    /// <summary>
    /// The database context is queried directly for data sets, storage files and property
    /// templates. The table-management service supplies current catalog rows and the data-set
    /// facade supplies refreshed org-structure values.
    /// </summary>
    private readonly ITableManagementService _tableManagementService;
    private readonly IDataSetQueryFacade _dataSetQueryFacade;
    private readonly PSDatabaseContext _db;
    private readonly ILogger<PropertyValidationService> _logger;

    public PropertyValidationService(
        ITableManagementService tableManagementService,
        IDataSetQueryFacade dataSetQueryFacade,
        PSDatabaseContext db,
        ILogger<PropertyValidationService> logger)
    {
        _tableManagementService = tableManagementService;
        _dataSetQueryFacade = dataSetQueryFacade;
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Returns one result holding the catalog, org-structure, file and template findings for the
    /// given properties. Template checks run only when a non-empty templates list is passed in. An
    /// empty properties list returns the shared empty result without touching the database.
    /// </summary>
    public async Task<PropertyValidationResultDto> ValidatePropertiesAsync(
        IReadOnlyList<PropertyWithNodeContext> properties,
        IReadOnlyList<PropTemplateValidationDto>? templates = null,
        CancellationToken cancellationToken = default)
    {
        if (properties.Count == 0)
        {
            return PropertyValidationResultDto.Empty;
        }

        // Последовательная валидация всех типов данных
        var catalogValidation = await ValidateCatalogPropertiesAsync(properties, cancellationToken);
        // Each await completes before the next check starts. All four checks query the same _db
        // context, and an EF Core DbContext does not support concurrent operations on one
        // instance.
        var orgStructValidation = await ValidateOrgStructurePropertiesAsync(properties, cancellationToken);
        var fileValidation = await ValidateFilePropertiesAsync(properties, cancellationToken);
        var templateValidation = await ValidatePropertyTemplatesAsync(properties, templates, cancellationToken);

        return new PropertyValidationResultDto
        {
            CatalogValidation = catalogValidation,
            OrgStructureValidation = orgStructValidation,
            FileValidation = fileValidation,
            TemplateValidation = templateValidation
        };
    }

    #region Валидация CATALOG свойств (DataSets)

    /// <summary>
    /// Flattens every non-null catalog row value of every property into a context that keeps its
    /// position in the property's list. It loads the referenced data sets with their fields and,
    /// for each data set, asks the table-management service for the current rows in a single
    /// batched call. Each saved row is then reported as missing, changed in its main field, changed
    /// in its addition field, or not reported at all.
    /// </summary>
    private async Task<DataSourceValidationResultDto> ValidateCatalogPropertiesAsync(
        IReadOnlyList<PropertyWithNodeContext> properties,
        CancellationToken ct)
    {
        // Извлекаем CATALOG свойства из каждого свойства
        var catalogProperties = properties
            .Where(p => p.Property.CatalogRowValues != null && p.Property.CatalogRowValues.Count > 0)
            .SelectMany(p => p.Property.CatalogRowValues!
                .Select((c, index) => new CatalogPropertyContext
                {
                    NodeId = p.NodeId,
                    PropertyId = p.Property.PropertyId,
                    PropertyTemplateId = p.Property.PropertyTemplateId,
                    CatalogProperty = c,
                    IndexInList = index
                }))
            .Where(ctx => ctx.CatalogProperty != null)
            .ToList();

        // The empty result is returned when no property has catalog values, or when every entry
        // was null. Null entries are dropped after indexing, so IndexInList still points at the
        // original list position.
        if (catalogProperties.Count == 0)
        {
            return DataSourceValidationResultDto.Empty;
        }

        // Получаем все уникальные DataSetId
        var dataSetIds = catalogProperties
            .Select(p => p.CatalogProperty!.DataSetId)
            .Distinct()
            .ToList();

        // Загружаем DataSets с полями (полная информация - метаданные редко меняются)
        var existingDataSets = await _db.DataSets
            .AsNoTracking()
            .Include(ds => ds.Fields)
            .Where(ds => dataSetIds.Contains(ds.Id))
            .ToListAsync(ct);

        // Keyed by data-set id, so any id from dataSetIds that has no entry here is a data set
        // that no longer exists.
        var existingDataSetsDict = existingDataSets.ToDictionary(ds => ds.Id);

        // Группируем по DataSetId
        var groupedByDataSet = catalogProperties
            .GroupBy(p => p.CatalogProperty!.DataSetId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // These lists are filled across all data sets and returned together at the end.
        var missingDataSets = new List<MissingDataSetDto>();
        var missingRecords = new List<MissingRecordDto>();
        var changedRecords = new List<ChangedRecordDto>();

        // Each group holds every saved row, from any property, that points at one data set. A
        // property whose rows span two data sets is therefore checked in two separate groups.
        foreach (var (dataSetId, props) in groupedByDataSet)
        {
            // Проверяем существует ли DataSet
            if (!existingDataSetsDict.TryGetValue(dataSetId, out var dataSet))
            {
                // A deleted data set is reported once, with every affected row listed. For
                // example, three rows from two properties give AffectedPropertiesCount 3.
                missingDataSets.Add(new MissingDataSetDto
                {
                    DataSetId = dataSetId,
                    DataSetName = null, // Неизвестно - не храним в CatalogPropertyDto
                    AffectedPropertiesCount = props.Count,
                    AffectedProperties = props.Select(p => new AffectedPropertyInfo
                    {
                        PropertyId = p.PropertyId,
                        NodeId = p.NodeId,
                        IndexInList = p.IndexInList
                    }).ToList()
                });
                continue;
            }

            // FirstOrDefault takes the first flagged field when several fields carry the same
            // flag.
            var mainField = dataSet.Fields.FirstOrDefault(f => f.IsMain);
            var primaryKeyField = dataSet.Fields.FirstOrDefault(f => f.IsPrimaryKey);

            // Without both a main field and a primary key, the rows cannot be requested. These
            // entries are only logged and skipped, so they show up in none of the result lists.
            if (mainField == null || primaryKeyField == null)
            {
                _logger.LogWarning(
                    "DataSet {DataSetId} has no main or primary key field configured",
                    dataSetId);
                continue;
            }

            // Строим запрос для получения актуальных данных
            var requests = props.GroupBy(p => p.PropertyId)
                .Select(g => new CatalogPropertyRequestDto2(
                    dataSetId,
                    mainField.Id,
                    g.First().CatalogProperty!.AdditionFieldValue != null
                        ? dataSet.Fields.FirstOrDefault(f => f.Alias == g.First().CatalogProperty!.AdditionFieldValue!.Alias)?.Id
                        : null,
                    g.Select(p => (object)p.CatalogProperty!.RowId).ToArray(),
                    g.Key))
                .ToList();

            // Получаем актуальные данные из dataset
            var actualData = await _tableManagementService.GetCatalogPropertiesAsync(requests, ct);

            // Сравниваем с сохранёнными данными
            foreach (var prop in props)
            {
                var savedCatalog = prop.CatalogProperty!;
                var rowIdStr = savedCatalog.RowId?.ToString() ?? string.Empty;

                // actualData is keyed by PropertyId, matching the g.Key each request carries. One
                // request was built per property, holding all of its row ids in this data set. The
                // addition field id comes from the alias on the property's first saved row; it is
                // null when that row has no addition value or the alias matches no field. A
                // missing key or a null row list means none of the property's rows came back.
                if (!actualData.TryGetValue(prop.PropertyId, out var actualRows) || actualRows == null)
                {
                    // Запись отсутствует полностью
                    missingRecords.Add(new MissingRecordDto
                    {
                        DataSetName = dataSet.Name,
                        DataSetId = dataSetId,
                        PropertyId = prop.PropertyId,
                        NodeId = prop.NodeId,
                        IndexInList = prop.IndexInList,
                        PropertyName = null, //方法 3: Не храним - получается через NodeId+IndexInList
                        RowId = rowIdStr,
                        LastKnownMainValue = savedCatalog.MainFieldValue.Value
                    });
                    continue;
                }

                // Ищем соответствующую строку в результатах
                var actualCatalog = actualRows.FirstOrDefault(a =>
                    a != null && a.RowId?.ToString() == rowIdStr);

                // Rows are matched by comparing RowId as strings, so a saved numeric 15 matches an
                // actual "15". A saved null RowId becomes an empty string and matches only an
                // actual row whose RowId is null or renders as empty.
                if (actualCatalog == null)
                {
                    // Запись не найдена в результате
                    missingRecords.Add(new MissingRecordDto
                    {
                        DataSetName = dataSet.Name,
                        DataSetId = dataSetId,
                        PropertyId = prop.PropertyId,
                        NodeId = prop.NodeId,
                        IndexInList = prop.IndexInList,
                        PropertyName = null, // 方法 3: Не храним - получается через NodeId+IndexInList
                        RowId = rowIdStr,
                        LastKnownMainValue = savedCatalog.MainFieldValue.Value
                    });
                    continue;
                }

                // Сравниваем основное поле
                if (!ValuesEqual(savedCatalog.MainFieldValue.Value, actualCatalog.MainFieldValue.Value))
                {
                    // A main-field change and an addition-field change on the same row produce two
                    // separate entries. Both carry the full current row in ActualCatalogValue.
                    changedRecords.Add(new ChangedRecordDto
                    {
                        DataSetName = dataSet.Name,
                        DataSetId = dataSetId,
                        PropertyId = prop.PropertyId,
                        NodeId = prop.NodeId,
                        IndexInList = prop.IndexInList,
                        PropertyName = null, // 方法 3: Не храним - получается через NodeId+IndexInList
                        Significance = FieldSignificance.Main,
                        FieldAlias = savedCatalog.MainFieldValue.Alias,
                        RowId = rowIdStr,
                        OldValue = savedCatalog.MainFieldValue.Value,
                        NewValue = actualCatalog.MainFieldValue.Value,
                        ActualCatalogValue = actualCatalog
                    });
                }

                // Сравниваем поле с пояснением
                if (savedCatalog.AdditionFieldValue != null && actualCatalog.AdditionFieldValue != null)
                {
                    // The addition field is compared only when both the saved and the current row
                    // carry one. If either side lacks it, nothing is reported for that field.
                    if (!ValuesEqual(savedCatalog.AdditionFieldValue.Value, actualCatalog.AdditionFieldValue.Value))
                    {
                        changedRecords.Add(new ChangedRecordDto
                        {
                            DataSetName = dataSet.Name,
                            DataSetId = dataSetId,
                            PropertyId = prop.PropertyId,
                            NodeId = prop.NodeId,
                            IndexInList = prop.IndexInList,
                            PropertyName = null, // 方法 3: Не храним - получается через NodeId+IndexInList
                            Significance = FieldSignificance.Additional,
                            FieldAlias = savedCatalog.AdditionFieldValue.Alias,
                            RowId = rowIdStr,
                            OldValue = savedCatalog.AdditionFieldValue.Value,
                            NewValue = actualCatalog.AdditionFieldValue.Value,
                            ActualCatalogValue = actualCatalog
                        });
                    }
                }
            }
        }

        // Data sets skipped for lacking a main or primary key field contribute nothing to any of
        // these lists.
        return new DataSourceValidationResultDto
        {
            MissingDataSets = missingDataSets,
            MissingRecords = missingRecords,
            ChangedRecords = changedRecords
        };
    }

    #endregion Валидация CATALOG свойств (DataSets)

    #region Валидация OrgStructure свойств

    /// <summary>
    /// Validates org-structure values. Each value holds a chain of (data-set id, row id) pairs plus
    /// a MainValue. All property values are sent to the facade for refreshed versions, and the
    /// existence of every data set referenced in any chain is checked. A value is reported as
    /// belonging to a missing data set, as a missing record when no refreshed value has an
    /// identical chain, or as changed when the matched MainValue differs.
    /// </summary>
    private async Task<DataSourceValidationResultDto> ValidateOrgStructurePropertiesAsync(
        IReadOnlyList<PropertyWithNodeContext> properties,
        CancellationToken ct)
    {
        // Извлекаем OrgStructure свойства из каждого свойства
        var ossProperties = properties
            .Where(p => p.Property.OrgStructValues != null && p.Property.OrgStructValues.Count > 0)
            .ToList();

        // The query dictionary is keyed by PropertyId, and the facade's answer is read back by the
        // same key below. Each property's whole OrgStructValues list is sent, including values
        // with empty chains.
        if (ossProperties.Count == 0)
        {
            return DataSourceValidationResultDto.Empty;
        }

        // Собираем все свойства для запроса
        var propertiesToQuery = ossProperties.ToDictionary(
            p => p.Property.PropertyId,
            p => p.Property.OrgStructValues!);

        // Получаем актуальные данные
        var actualData = await _dataSetQueryFacade.RefreshOrgStructNamesAsync(propertiesToQuery, ct);

        // Получаем все dataset ID из сохранённых данных
        var allDataSetIds = ossProperties
            .SelectMany(p => p.Property.OrgStructValues!)
            .SelectMany(o => o.SelectedEntity)
            .Select(se => se.Key) // Guid DataSetId
            .Distinct()
            .ToList();

        // Проверяем существование DataSets в базе
        var existingDataSets = await _db.DataSets
            .AsNoTracking()
            .Where(ds => allDataSetIds.Contains(ds.Id))
            .ToDictionaryAsync(ds => ds.Id, ds => ds.Name, ct);

        // Data-set names from existingDataSets fill DataSetName in the record lists. A name is
        // never looked up for a missing data set.
        var missingDataSets = new List<MissingDataSetDto>();
        var missingRecords = new List<MissingRecordDto>();
        var changedRecords = new List<ChangedRecordDto>();

        // Находим отсутствующие datasets
        var missingIds = allDataSetIds.Where(id => !existingDataSets.ContainsKey(id)).ToList();
        // Each missing data-set id is reported once, no matter how many properties reference it.
        foreach (var missingId in missingIds)
        {
            // One AffectedPropertyInfo is added per matching pair, not per value. For example, a
            // value whose chain contains the missing id twice contributes two entries with the
            // same IndexInList, and AffectedPropertiesCount is 2.
            var affected = ossProperties
                .SelectMany(p => p.Property.OrgStructValues!
                    .SelectMany((o, index) => o.SelectedEntity
                        .Where(se => se.Key == missingId)
                        .Select(_ => new AffectedPropertyInfo
                        {
                            PropertyId = p.Property.PropertyId,
                            NodeId = p.NodeId,
                            IndexInList = index
                        })))
                .ToList();

            missingDataSets.Add(new MissingDataSetDto
            {
                DataSetId = missingId,
                DataSetName = null, // 方法 3: Не храним - DataSet мог быть удалён
                AffectedPropertiesCount = affected.Count,
                AffectedProperties = affected
            });
        }

        // Сравниваем MainValue для каждого OrgStructProperty
        foreach (var prop in ossProperties)
        {
            // actualValues stays null when the facade returned null or has nothing for this
            // property. Every non-empty, fully resolvable value of that property then becomes a
            // missing record.
            var savedValues = prop.Property.OrgStructValues!;
            var actualValues = actualData?.TryGetValue(prop.Property.PropertyId, out var actual) == true ? actual : null;

            // The loop uses an index rather than foreach because the index is reported as
            // IndexInList.
            for (int index = 0; index < savedValues.Count; index++)
            {
                var savedOrgStruct = savedValues[index];
                // An empty chain has no last pair to identify a record, so it is skipped and never
                // reported.
                if (savedOrgStruct.SelectedEntity.Count == 0)
                    continue;

                // Проверяем, что expected dataset существует
                var hasMissingDataSet = savedOrgStruct.SelectedEntity.Any(se => !existingDataSets.ContainsKey(se.Key));
                // A value referencing any missing data set, even in the middle of its chain, was
                // already counted in missingDataSets. It is skipped here so it is not reported a
                // second time as a missing record.
                if (hasMissingDataSet)
                    continue; // Уже добавлено в missingDataSets выше

                // Берём PRIMARY KEY (последний в цепочке) - уникальный идентификатор записи
                var primaryKeyPair = savedOrgStruct.SelectedEntity[^1];
                // The chain's last pair identifies the record: its key is the data set reported in
                // the DTOs and its value is the row id. For example, a chain [(A,"1"),(B,"7")]
                // reports data set B and RowId "7".
                var primaryKeyRowId = primaryKeyPair.Value;

                // Ищем актуальное значение по совпадению цепочки SelectedEntity
                var actualValue = actualValues?.FirstOrDefault(a =>
                    SelectedEntitiesMatch(savedOrgStruct.SelectedEntity, a.SelectedEntity));

                // A refreshed value matches only when its chain has the same length and every pair
                // has the same key and an equal value, in order. A refreshed value whose chain has
                // changed therefore counts as missing, not as changed.
                if (actualValue == null)
                {
                    // Запись отсутствует
                    missingRecords.Add(new MissingRecordDto
                    {
                        DataSetName = existingDataSets.GetValueOrDefault(primaryKeyPair.Key) ?? string.Empty,
                        DataSetId = primaryKeyPair.Key,
                        PropertyId = prop.Property.PropertyId,
                        NodeId = prop.NodeId,
                        IndexInList = index,
                        PropertyName = null, // 方法 3: Не храним - получается через NodeId+IndexInList
                        RowId = primaryKeyRowId,
                        LastKnownMainValue = savedOrgStruct.MainValue
                    });
                    continue;
                }

                // Сравниваем MainValue
                if (!ValuesEqual(savedOrgStruct.MainValue, actualValue.MainValue))
                {
                    // The name lookup cannot miss here, since values with missing data sets were
                    // skipped above. The empty-string fallback only guards against a null.
                    var dataSetName = existingDataSets.GetValueOrDefault(primaryKeyPair.Key) ?? string.Empty;
                    changedRecords.Add(new ChangedRecordDto
                    {
                        DataSetName = dataSetName,
                        DataSetId = primaryKeyPair.Key,
                        PropertyId = prop.Property.PropertyId,
                        NodeId = prop.NodeId,
                        IndexInList = index,
                        PropertyName = null, // 方法 3: Не храним - получается через NodeId+IndexInList
                        Significance = FieldSignificance.Main,
                        FieldAlias = "MainValue",
                        RowId = primaryKeyRowId,
                        OldValue = savedOrgStruct.MainValue,
                        NewValue = actualValue.MainValue,
                        ActualOrgStructValue = actualValue
                    });
                }
            }
        }

        return new DataSourceValidationResultDto
        {
            MissingDataSets = missingDataSets,
            MissingRecords = missingRecords,
            ChangedRecords = changedRecords
        };
    }

    #endregion Валидация OrgStructure свойств

    #region Валидация File свойств

    /// <summary>
    /// Flattens every file entity of every property into contexts that keep the list position. It
    /// loads the matching storage files in one query and reports each entry either as missing or as
    /// changed when the stored alias differs from the saved one.
    /// </summary>
    private async Task<FileValidationResultDto> ValidateFilePropertiesAsync(
        IReadOnlyList<PropertyWithNodeContext> properties,
        CancellationToken ct)
    {
        // Извлекаем File свойства из каждого свойства
        var fileProperties = properties
            .Where(p => p.Property.FileEntities != null && p.Property.FileEntities.Count > 0)
            .SelectMany(p => p.Property.FileEntities!
                .Select((f, index) => new FilePropertyContext
                {
                    NodeId = p.NodeId,
                    PropertyId = p.Property.PropertyId,
                    FileEntity = f,
                    IndexInList = index
                }))
            .ToList();

        // When no property has file entities, the empty result is returned and the database is not
        // queried.
        if (fileProperties.Count == 0)
        {
            return FileValidationResultDto.Empty;
        }

        // Получаем все уникальные file IDs
        var fileIds = fileProperties
            .Select(f => f.FileEntity.Id)
            .Distinct()
            .ToList();

        // Проверяем существование файлов в хранилище (только минимальные поля для валидации)
        var existingFiles = await _db.StorageFiles
            .AsNoTracking()
            .Where(f => fileIds.Contains(f.Id))
            .ToDictionaryAsync(f => f.Id, f => new { f.Title, f.Extension, f.Alias }, ct);

        // A file referenced by several properties or positions is reported once per reference, not
        // once per file id.
        var missingFiles = new List<MissingFileDto>();
        var changedFiles = new List<ChangedFileDto>();

        foreach (var prop in fileProperties)
        {
            var savedFile = prop.FileEntity;

            // A missing file is described with the saved name and extension, because nothing
            // current exists to read them from.
            if (!existingFiles.TryGetValue(savedFile.Id, out var currentFile))
            {
                // Файл не найден в хранилище
                missingFiles.Add(new MissingFileDto
                {
                    FileId = savedFile.Id,
                    FileName = savedFile.Name,
                    Extension = savedFile.Extension,
                    PropertyId = prop.PropertyId,
                    NodeId = prop.NodeId,
                    IndexInList = prop.IndexInList,
                    PropertyName = null // 方法 3: Не храним - получается через NodeId+IndexInList
                });
                continue;
            }

            // Проверяем alias (изменение alias считается изменением файла)
            if (!string.Equals(savedFile.Alias, currentFile.Alias, StringComparison.Ordinal))
            {
                // Alias is the only field compared. A changed title or extension with the same
                // alias goes unreported, but when the alias differs, the current title and
                // extension are returned to the caller in this replacement value.
                var actualFileValue = new FileEntityViewModel
                {
                    Id = savedFile.Id,
                    Name = currentFile.Title,
                    Extension = currentFile.Extension,
                    Alias = currentFile.Alias
                };

                // Alias is compared ordinally and is case-sensitive, so "Doc" and "doc" count as a
                // change.
                changedFiles.Add(new ChangedFileDto
                {
                    FileId = savedFile.Id,
                    FileName = currentFile.Title,
                    Parameter = "Alias",
                    OldValue = savedFile.Alias,
                    NewValue = currentFile.Alias,
                    PropertyId = prop.PropertyId,
                    NodeId = prop.NodeId,
                    IndexInList = prop.IndexInList,
                    PropertyName = null, // 方法 3: Не храним - получается через NodeId+IndexInList
                    ActualFileValue = actualFileValue
                });
            }
        }

        // Both lists are empty when every referenced file still exists with its saved alias.
        return new FileValidationResultDto
        {
            MissingFiles = missingFiles,
            ChangedFiles = changedFiles
        };
    }

    #endregion Валидация File свойств

    #region Валидация шаблонов свойств

    /// <summary>
    /// Compares the template snapshot passed by the caller with the current templates in the
    /// database, for each combination of template id and node type. The checks run in a fixed
    /// order: missing, type changed, unlinked from the node type, then metadata changed. Each of
    /// the first three ends the checks for its group, so a group lands in at most one of those
    /// lists.
    /// </summary>
    private async Task<PropertyTemplateValidationResultDto> ValidatePropertyTemplatesAsync(
        IReadOnlyList<PropertyWithNodeContext> properties,
        IReadOnlyList<PropTemplateValidationDto>? templates,
        CancellationToken cancellationToken)
    {
        // Without a caller-supplied snapshot there is nothing to compare against, so no template
        // check runs and the database is not queried.
        if (templates == null || templates.Count == 0)
        {
            return PropertyTemplateValidationResultDto.Empty;
        }

        // Получаем все уникальные TemplateId из свойств
        var templateIds = properties
            .Select(p => p.Property.PropertyTemplateId)
            .Distinct()
            .ToList();

        if (templateIds.Count == 0)
        {
            return PropertyTemplateValidationResultDto.Empty;
        }

        // Бэг 3 Шаблоны: загружаем полные шаблоны из БД (только нужные по ID) с привязками NodeTemplates для проверки отметок
        var actualTemplates = await _db.PropertyTemplates
            .AsNoTracking()
            .Include(pt => pt.NodeTemplates)
                .ThenInclude(nt => nt.NotationElement)
            .Where(pt => templateIds.Contains(pt.Id))
            .ToListAsync(cancellationToken);

        // Templates absent from this dictionary have been deleted from the database.
        var actualTemplatesDict = actualTemplates.ToDictionary(pt => pt.Id);

        // Unlike the catalog and file results, AffectedPropertyInfo entries built below leave
        // IndexInList at its default.
        var missingTemplates = new List<MissingTemplateDto>();
        var typeChangedTemplates = new List<TypeChangedTemplateDto>();
        var metadataChangedTemplates = new List<MetadataChangedTemplateDto>();
        var unlinkedTemplates = new List<UnlinkedTemplateDto>();

        // Группируем properties по шаблону и типу ноды (для каждой пары Template-NodeType)
        var propertyGroups = properties
            .GroupBy(p => (p.Property.PropertyTemplateId, p.NodeType))
            .ToList();

        // The same template used on two node types forms two groups. A deleted template is then
        // reported once per node type.
        foreach (var group in propertyGroups)
        {
            var (templateId, nodeType) = group.Key;
            var groupProperties = group.ToList();

            // Проверяем есть ли шаблон с таким TemplateId в сохраненных данных
            var template = templates.SingleOrDefault(template => template.TemplateId == templateId);
            // SingleOrDefault throws when the snapshot holds two entries with the same TemplateId.
            // Groups whose template is absent from the snapshot are skipped and not reported.
            if (template == null)
            {
                // Шаблон отсутствует в переданных данных
                continue;
            }

            // Проверяем есть ли этот TemplateId в актуальных шаблонах
            if (!actualTemplatesDict.TryGetValue(templateId, out var actualTemplate))
            {
                // Шаблон удален
                missingTemplates.Add(new MissingTemplateDto
                {
                    PropertyTemplateId = templateId,
                    TemplateName = template.Name,
                    TemplateDisplayName = template.DisplayName,
                    AffectedPropertiesCount = groupProperties.Count,
                    AffectedProperties = groupProperties.Select(p => new AffectedPropertyInfo
                    {
                        PropertyId = p.Property.PropertyId,
                        NodeId = p.NodeId
                    }).ToList()
                });
                continue;
            }

            // Проверяем, не изменился ли тип шаблона
            if (actualTemplate.TypeId != template.TypeId)
            {
                // A type change is reported with the old and new type ids and stops the checks for
                // this group. Link and metadata changes are not examined once the type differs.
                typeChangedTemplates.Add(new TypeChangedTemplateDto
                {
                    PropertyTemplateId = templateId,
                    TemplateName = template.Name,
                    TemplateDisplayName = template.DisplayName,
                    OldTypeId = template.TypeId,
                    NewTypeId = actualTemplate.TypeId,
                    AffectedProperties = groupProperties.Select(p => new AffectedPropertyInfo
                    {
                        PropertyId = p.Property.PropertyId,
                        NodeId = p.NodeId
                    }).ToList()
                });
                continue;
            }

            // Проверяем привязку к конкретному типу ноды ИЛИ Visible=false && DefaultProperty=true
            // Бэг 3: для right-панели шаблоны с Visible=false должны быть видны
            // только если они привязаны к массиву NodeTemplates ИЛИ Visible=false && DefaultProperty=true
            var hasMatchingNodeType = actualTemplate.NodeTemplates.Any(nt => nt.NotationElement?.Name == nodeType);
            // The link is found by comparing the notation element's name with the node type string
            // taken from the property. A NodeTemplate with no loaded NotationElement never
            // matches.
            var isHiddenProperty = actualTemplate != null && !actualTemplate.Visible && actualTemplate.DefaultProperty;
            // A template counts as linked when it is attached to this node type, or when it is
            // hidden (Visible false) and marked DefaultProperty. For example, a template with
            // Visible false and DefaultProperty true passes even with no NodeTemplates.
            if (!hasMatchingNodeType && !isHiddenProperty)
            {
                unlinkedTemplates.Add(new UnlinkedTemplateDto
                {
                    PropertyTemplateId = templateId,
                    TemplateName = template.Name,
                    TemplateDisplayName = template.DisplayName,
                    NodeType = nodeType,
                    AffectedProperties = groupProperties.Select(p => new AffectedPropertyInfo
                    {
                        PropertyId = p.Property.PropertyId,
                        NodeId = p.NodeId
                    }).ToList()
                });
                continue;
            }

            // Проверяем изменения метаданных (DisplayName, PropertyTemplateGroupId)
            bool displayNameChanged = actualTemplate.DisplayName != template.DisplayName;
            // A snapshot without a group id never counts as a group change. For example, saved
            // null against current 7 gives false, while saved 3 against current 7 gives true.
            bool groupChanged = template.GroupId.HasValue &&
                                (actualTemplate.PropertyTemplateGroupId != template.GroupId.Value);

            if (displayNameChanged || groupChanged)
            {
                // Only the changed parts carry old and new values; an unchanged part stays null.
                // For example, a group move from 3 to 7 with the same display name sets only
                // OldPropertyGroupId 3 and NewPropertyGroupId 7.
                metadataChangedTemplates.Add(new MetadataChangedTemplateDto
                {
                    PropertyTemplateId = templateId,
                    TemplateName = actualTemplate.Name,
                    OldDisplayName = displayNameChanged ? template.DisplayName : null,
                    NewDisplayName = displayNameChanged ? actualTemplate.DisplayName : null,
                    OldPropertyGroupId = groupChanged ? template.GroupId : null,
                    NewPropertyGroupId = groupChanged ? actualTemplate.PropertyTemplateGroupId : null,
                    AffectedProperties = groupProperties.Select(p => new AffectedPropertyInfo
                    {
                        PropertyId = p.Property.PropertyId,
                        NodeId = p.NodeId
                    }).ToList()
                });
            }
        }

        // Each list can hold several entries for one template id, one per node type it is used on.
        return new PropertyTemplateValidationResultDto
        {
            MissingTemplates = missingTemplates,
            TypeChangedTemplates = typeChangedTemplates,
            MetadataChangedTemplates = metadataChangedTemplates,
            UnlinkedTemplates = unlinkedTemplates
        };
    }

    #endregion Валидация шаблонов свойств

    #region Вспомогательные методы

    /// <summary>
    /// Compares two values by their trimmed ToString text with ordinal comparison, so values stored
    /// as different types still match. For example, int 5 and string " 5" both become "5" and are
    /// equal, while "abc" and "ABC" are not.
    /// </summary>
    private static bool ValuesEqual(object? a, object? b)
    {
        // Нормализуем к строкам перед сравнением
        // Это решает проблему когда один источник хранит число, а другой - строку
        if (a is null && b is null)
            return true;

        // Exactly one null is always a difference. Null and an empty string are therefore not
        // equal.
        if (a is null || b is null)
            return false;

        // Нормализуем к строке для сравнения (решает проблему 123.0 vs "123.0")
        string? normalizedA = a.ToString()?.Trim();
        string? normalizedB = b.ToString()?.Trim();

        // Ordinal comparison makes the result case-sensitive and independent of culture once both
        // strings are built.
        return string.Equals(normalizedA, normalizedB, StringComparison.Ordinal);
    }

    /// <summary>
    /// Проверяет совпадение SelectedEntity цепочек.
    /// Используется при сопоставлении сохранённых данных с актуальными для организационных структур.
    /// </summary>
    private static bool SelectedEntitiesMatch(
        IReadOnlyList<KeyValuePair<Guid, string>> savedChain,
        IReadOnlyList<KeyValuePair<Guid, string>> actualChain)
    {
        // Chains of different length never match. For example, [(A,"1")] does not match
        // [(A,"1"),(B,"2")].
        if (savedChain.Count != actualChain.Count)
            return false;

        for (int i = 0; i < savedChain.Count; i++)
        {
            var saved = savedChain[i];
            var actual = actualChain[i];

            // Keys must be equal Guids, while row-id values go through ValuesEqual, so surrounding
            // spaces in a row id are ignored.
            if (saved.Key != actual.Key || !ValuesEqual(saved.Value, actual.Value))
                return false;
        }

        // Two empty chains match, but the caller never passes an empty saved chain.
        return true;
    }

    #endregion Вспомогательные методы

    #region Внутренние классы контекста

    /// <summary>
    /// Represents one catalog row value of a property, together with the node and property it
    /// belongs to and its position in the property's CatalogRowValues list.
    /// </summary>
    private sealed record CatalogPropertyContext
    {
        public required Guid NodeId { get; init; }
        public required Guid PropertyId { get; init; }
        public required int PropertyTemplateId { get; init; }
        public required CatalogPropertyDto CatalogProperty { get; init; }
        /// <summary>
        /// This is the index in the unfiltered list, so the caller can locate the entry on the
        /// node.
        /// </summary>
        public int IndexInList { get; init; }
    }

    /// <summary>
    /// Represents one file entity of a property, together with its node, property and position in
    /// the property's FileEntities list.
    /// </summary>
    private sealed record FilePropertyContext
    {
        public required Guid NodeId { get; init; }
        public required Guid PropertyId { get; init; }
        public required FileEntityViewModel FileEntity { get; init; }
        public int IndexInList { get; init; }
    }

    #endregion Внутренние классы контекста
}

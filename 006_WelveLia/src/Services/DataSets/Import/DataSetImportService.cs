/*
 * Imports dataset rows from uploaded Excel or CSV files. Each public entry point parses the file
 * into table specifications held in _fileDataSetsTablesData. A private import routine then loads
 * the dataset's current rows, validates and converts columns, prepares command data and returns
 * per-dataset metrics with grouped rule violations. Prepared command data is cached under the
 * uploaded file's name for 15 minutes. Source settings (sheet name or delimiter, column matching,
 * header flag) are read from the cache by config name. Per-call state lives in instance fields, so
 * calls on one instance share the parsed tables and the accumulated violation lists.
 */
using System.Transactions;
using FluentValidation;
using Mapster;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Commands.DataSets.Interfaces;
using WelveLia.Application.Common.Caching;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Application.Specifications.OHS.FileOhsTables;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Helpers.DataSets.Import;
using WelveLia.Infrastructure.Persistence.Builders;
using WelveLia.InputModels;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.DataSets.Import
{
    public partial class DataSetImportService : IDataSetImportService
    {
        #region 'Private fields'

        /// <summary>
        /// Read side: lists datasets, loads their rows and their structure; every query here takes
        /// the user.
        /// </summary>
        private readonly IDataSetQueryFacade _dataSetQueryFacade;
        /// <summary>
        /// Write side, used only by ImportDataSetWithData to create a catalog and to delete it
        /// again when the import fails.
        /// </summary>
        private readonly IDataSetFacade _dataSetFacade;

        private readonly ICommandFactory _commandFactory;
        private readonly ICommandInvoker _commandInvoker;

        private readonly IStringLocalizer<SharedResource> _localizer;
        /// <summary>
        /// Holds two kinds of entries: SourceRequest configs keyed by config name, and
        /// DataSetCommandsData keyed by the uploaded file's name.
        /// </summary>
        private readonly ICacheService _cache;
        private readonly IDataTypeMapper _dataTypeMapper;

        // List of new datasets for import
        private List<FileTableSpecification> _fileDataSetsTablesData = new();

        // Violation rules dictionary
        private readonly Dictionary<Guid, List<ViolationRule>> _rulesViolations = new();

        // Datasets with errors
        private readonly HashSet<Guid> _errorsDataSetsIds = new();

        #endregion

        #region 'Constructor'

        public DataSetImportService(IDataSetQueryFacade dataSetQueryFacade,
            ICommandFactory commandFactory,
            ICommandInvoker commandInvoker,
            IStringLocalizer<SharedResource> localizer,
            ICacheService cache,
            IDataTypeMapper dataTypeMapper,
            IDataSetFacade dataSetFacade)
        {
            _dataSetQueryFacade = dataSetQueryFacade;
            _commandFactory = commandFactory;
            _commandInvoker = commandInvoker;
            _localizer = localizer;
            _cache = cache;
            _dataTypeMapper = dataTypeMapper;
            _dataSetFacade = dataSetFacade;
        }

        #endregion

        #region 'Catalogs'

        /// <summary>
        /// Imports every org-structure dataset visible to the user from the file tables loaded before
        /// this call. It returns metrics keyed by dataset id, each with its grouped rule
        /// violations.
        /// </summary>
        private async Task<Dictionary<Guid, DataSetImportMetric>> CatalogsImport(
            string fileName,
            UserDto user,
            CancellationToken cToken)
        {
            var dataSetsData = new List<DataSetDataResponseDto>();

            // The caller must have filled _fileDataSetsTablesData first; this method reads only
            // datasets from the store and relies on the validation step to compare them with the
            // file.
            var datasetsOssByType = await _dataSetQueryFacade
                .GetAllDatasetsAsync(DataSetType.OrgStructure, user, cToken);

            // Only Id, Name, DisplayOrder and Fields carry over; a null DisplayOrder becomes 0,
            // the flag is false and both collections start empty.
            var catalogs = datasetsOssByType
               .Select(x => new DataSetDto(
                   x.Id,
                   x.Name,
                   x.DisplayOrder ?? 0,
                   false,
                   x.Fields,
                   new(),
                   new()
               ))
               .ToList();

            foreach (var dataSet in catalogs)
            {
                // PageSize int.MaxValue requests all rows in one page, and datasets are queried
                // one after another, so n datasets mean n awaited queries.
                var dsdlData = await _dataSetQueryFacade.GetDataAsync(
                    dataSet.Id,
                    new DataSetDataRequestDto
                    {
                        PageSize = int.MaxValue,
                        DataSetType = DataSetType.OrgStructure
                    }, user, cToken);
                dataSetsData.Add(dsdlData);

                // Create table for gathering rules violations of datasest
                if (!_rulesViolations.TryGetValue(dataSet.Id, out var value))
                {
                    value = [];
                    _rulesViolations[dataSet.Id] = value;
                }
            }

            // The remove-existing flag is fixed to true here, whereas CatalogImport passes on its
            // caller's flag.
            ValidateAndConvertColumns(dataSetsData, DataSetType.OrgStructure, true);
            // PrepareDataToCommands returns the data to cache and a metrics dictionary keyed by
            // dataset id, which the loop below matches against the violation lists.
            var (datasetsDataForCommands, metrics) = PrepareDataToCommands(dataSetsData, catalogs, true);
            // Written whether or not violations were found, unlike CatalogImport; the
            // composite-key part is left empty and the entry expires after 15 minutes.
            await _cache.SetAsync(fileName, new DataSetCommandsData
            {
                DatasetsDataResponse = datasetsDataForCommands,
                DatasetsDataWithCompositeKeysResponse = new()
            }, TimeSpan.FromMinutes(15), cToken);

            // Violation lists whose id has no metric are skipped, and each matched metric's
            // RulesViolation is replaced with the grouped list.
            foreach (var kvp in _rulesViolations)
            {
                var isExist = metrics.TryGetValue(kvp.Key, out var metric);
                if (isExist)
                {
                    metric!.RulesViolation = GroupViolationRules(kvp.Value);
                }
            }

            return metrics;
        }

        /// <summary>
        /// Single-dataset variant of CatalogsImport: it imports one catalog's structure against the
        /// parsed file tables and returns only that catalog's metric.
        /// </summary>
        private async Task<DataSetImportMetric> CatalogImport(
            string fileName,
            DataSetStructureDto dataSet,
            bool isNeedRemoveExistData,
            UserDto user,
            CancellationToken cToken)
        {
            // The collection arguments start empty, as in CatalogsImport, and a null DisplayOrder
            // becomes 0.
            var catalog = new DataSetDto(
                dataSet.Id,
                dataSet.Name,
                dataSet.DisplayOrder ?? 0,
                false,
                dataSet.Fields,
                [],
                []
            );
            // Rows are requested as DataSetType.Catalog, all in one page.
            var dataSetData = await _dataSetQueryFacade.GetDataAsync(catalog.Id, new DataSetDataRequestDto
            {
                PageSize = int.MaxValue,
                DataSetType = DataSetType.Catalog
            }, user, cToken);

            // Create table for gathering rules violations of datasest
            if (!_rulesViolations.TryGetValue(catalog.Id, out var value))
            {
                value = [];
                _rulesViolations[catalog.Id] = value;
            }

            // Both steps receive the caller's isNeedRemoveExistData, so the same file can be
            // checked against replacing or keeping the existing rows.
            ValidateAndConvertColumns([dataSetData], DataSetType.Catalog, isNeedRemoveExistData);
            var (datasetsDataForCommands, metrics) = PrepareDataToCommands([dataSetData], [catalog], isNeedRemoveExistData);

            foreach (var kvp in _rulesViolations)
            {
                var isExist = metrics.TryGetValue(kvp.Key, out var metric);
                if (isExist)
                {
                    metric!.RulesViolation = GroupViolationRules(kvp.Value);
                }
            }

            // The check covers every list in the dictionary, not just this catalog's, so a
            // violation recorded for any dataset on this instance leaves nothing cached under
            // fileName.
            if (_rulesViolations.All(x => x.Value.Count == 0))
                await _cache.SetAsync(fileName, new DataSetCommandsData
                {
                    DatasetsDataResponse = datasetsDataForCommands,
                    DatasetsDataWithCompositeKeysResponse = new()
                }, TimeSpan.FromMinutes(15), cToken);

            // Metrics were built from a single catalog, so the first value is its metric; First
            // throws if the dictionary is empty.
            return metrics.First().Value;
        }

        #endregion

        /// <summary>
        /// Создаёт новый DataSet и запускает импорт данных из Excel файла.
        /// При ошибке — удаляет созданный DataSet.
        /// </summary>
        public async Task<Guid> ImportDataSetWithData(
            IFormFile file,
            DataSetCreateModelDto dataSetDtoToCreate,
            string cacheSourceConfigName,
            UserDto user,
            CancellationToken cancellationToken)
        {
            // 1. Проверяем конфиг в cache
            if (cacheSourceConfigName is null)
                throw new NotFoundException("Cache source config not found");

            // The SourceRequest stored under this name supplies the source type used below.
            var cacheExist = _cache.TryGetValue(cacheSourceConfigName,
                out SourceRequest? sourceConfig);

            if (!cacheExist)
                throw new NotFoundException(_localizer["ImportingDataNotFound"].ToString());

            // 2. Создаём DataSet
            var dataSetId = await _dataSetFacade
                .CreateDataSetAsync(dataSetDtoToCreate, DataSetType.Catalog, user.Id, cancellationToken);

            // The catalog is created before the try, so a failure while creating it triggers no
            // delete; any failure after it does.
            try
            {
                // 3. Импорт данных
                var metric = await ImportDataSetFromFile(
                    file,
                    sourceConfig!.SourceType,
                    dataSetId,
                    true,
                    cacheSourceConfigName,
                    user,
                    cancellationToken);

                // The file name matches the cache key that CatalogImport writes under, and the
                // catalog id is mapped to false.
                await UploadDataSetsData(file.FileName, new Dictionary<string, bool>
                {
                    [dataSetId.ToString()] = false
                }, DataSetType.Catalog, cancellationToken);

                return dataSetId;
            }
            catch (Exception)
            {
                // 4. Компенсация — удаляем созданный DataSet при ошибке
                await _dataSetFacade.DeleteDataSetAsync(dataSetId, DataSetType.Catalog, cancellationToken);
                // A bare throw rethrows the original exception with its stack trace after the
                // compensating delete.
                throw;
            }
        }

        /// <summary>
        /// Builds a preview of change rows for one catalog by comparing its stored rows with the
        /// uploaded file, using the cached source config for parsing.
        /// </summary>
        public async Task<(DataSetFieldDto[] DataSetColumns, DataSetChangeRow[] FileData, int TotalRecords)> GetRowsForImport(IFormFile file,
            Application.DTOs.DataSets.GetRowsForImportRequest request, UserDto user, CancellationToken cancellationToken)
        {
            // SourceParameter serves as the sheet name for Excel and as the delimiter for CSV;
            // MatchingColumns and FirstRowIsNotHeader drive the parse in both cases.
            var cacheExist =
                _cache.TryGetValue(request.CacheSourceConfigName, out SourceRequest? sourceConfig);

            if (!cacheExist)
                throw new NotFoundException(_localizer["ImportingDataNotFound"].ToString());

            // The catalog's name is passed to the parser as dataSetListName and is then used to
            // find the matching parsed table.
            var dataSetData = await _dataSetQueryFacade.GetDataAsync(
                request.DataSetId
                , new DataSetDataRequestDto
                {
                    PageSize = int.MaxValue,
                    DataSetType = DataSetType.Catalog
                }, user, cancellationToken);

            // Open File Import
            _fileDataSetsTablesData = sourceConfig!.SourceType switch
            {
                DataSourceType.Excel => await ConvertDataSetsFile.ConvertExcelFileToData(file,
                    cancellationToken,
                    sheetName: sourceConfig!.SourceParameter,
                    matchColumn: sourceConfig.MatchingColumns.Select(x => new MatchDataSetField
                    {
                        ColumnAlias = x.ColumnAlias,
                        ColumnName = x.ColumnName,
                        FileIndexColumn = x.FileIndexColumn,
                        FileColumnAlias = x.FileColumnAlias
                    }).ToArray(),
                    firstRowIsNotHeader: sourceConfig.FirstRowIsNotHeader,
                    dataSetListName: dataSetData.DataSetName
                ),
                DataSourceType.CSV => await ConvertDataSetsFile.ConvertCsvFileToData(file,
                    cancellationToken,
                    matchColumn: sourceConfig.MatchingColumns.Select(x => new MatchDataSetField
                    {
                        ColumnAlias = x.ColumnAlias,
                        ColumnName = x.ColumnName,
                        FileIndexColumn = x.FileIndexColumn,
                        FileColumnAlias = x.FileColumnAlias
                    }).ToArray(),
                    firstRowIsNotHeader: sourceConfig.FirstRowIsNotHeader,
                    dataSetListName: dataSetData.DataSetName,
                    delimiter: sourceConfig.SourceParameter
                ),
                _ => throw new ValidationException(_localizer["WrongExtension"])
            };

            // Get Data From DataSet
            var dataSetChangeRows = new List<DataSetChangeRow>();
            // With no parsed table named like the dataset, an empty specification is used, so the
            // calculation still runs and compares against an empty file table.
            var fileLetterArray = _fileDataSetsTablesData.FirstOrDefault(x => x.Name == dataSetData.DataSetName) ?? new();

            // Calculate
            var dataSetChangeRowsResult = await CalculateDataSetChangeRows(
                request.RowsType, 
                request.NeedRemoveExistRows,
                dataSetData, 
                request.DataSetImportMetric,
                fileLetterArray,
                dataSetChangeRows,
                DataSetType.Catalog,
                cancellationToken);

            // TotalRecords counts the list passed into the calculation, not the returned array, so
            // it reflects whatever the calculation adds to that list.
            return (dataSetData.Fields.ToArray(), dataSetChangeRowsResult.ToArray(), dataSetChangeRows.Count);
        }

        /// <summary>
        /// Bulk entry point: it parses the whole file without a cached config and imports it
        /// against every org-structure dataset.
        /// </summary>
        public async Task<Dictionary<Guid, DataSetImportMetric>> ImportDataSetsFromFile(
            IFormFile file,
            DataSourceType dataSourceTypeId,
            bool isOrgStructImport,
            UserDto user,
            CancellationToken cToken,
            DataSetExcelComparison[]? dataSetExcelComparisons = null
        )
        {
            // The same ExcelAllowedExtensions check applies whatever dataSourceTypeId is,
            // including CSV.
            var fileExtension = Path.GetExtension(file.FileName);
            if (!ExcelAllowedExtensions.Contains(fileExtension))
            {
                throw new ValidationException(_localizer["WrongExtension"]);
            }

            Dictionary<Guid, DataSetImportMetric> metrics;

            // Open File Import
            _fileDataSetsTablesData = dataSourceTypeId switch
            {
                DataSourceType.Excel => await ConvertDataSetsFile.ConvertExcelFileToData(file,
                    cToken,
                    dataSetExcelComparisons: dataSetExcelComparisons),
                DataSourceType.CSV => await ConvertDataSetsFile.ConvertCsvFileToData(file,
                    cToken,
                    firstRowIsNotHeader: false,
                    dataSetListName: null,
                    delimiter: ","),
                _ => throw new ValidationException(_localizer["WrongExtension"])
            };

            // Catalogs
            metrics = await CatalogsImport(file.FileName, user, cToken);

            return metrics;
        }

        /// <summary>
        /// No parsing happens here; the caller's already parsed tables replace the instance's
        /// current ones before OssImport runs with the given remove flag.
        /// </summary>
        public async Task<DataSetImportMetricWithDependenciesFlag> CheckOrgStructureDataForErrors(
            string fileName,
            List<FileTableSpecification> fileDataSetsTablesData,
            UserDto user,
            bool isNeedRemoveExistData,
            CancellationToken cToken
        )
        {
            // Import after checking
            _fileDataSetsTablesData = fileDataSetsTablesData;

            var metrics = await OssImport(fileName, user, cToken, isNeedRemoveExistData);

            return metrics;
        }


        /// <summary>
        /// Parses the file with the cached source config and imports it into one existing dataset
        /// through CatalogImport.
        /// </summary>
        public async Task<DataSetImportMetric> ImportDataSetFromFile(
            IFormFile file,
            DataSourceType datasourceTypeId,
            Guid dataSetId,
            bool isNeedRemoveExistData,
            string cacheSourceConfigName,
            UserDto user,
            CancellationToken cToken)
        {
            var fileExtension = Path.GetExtension(file.FileName);
            if (!ExcelAllowedExtensions.Contains(fileExtension))
            {
                throw new ValidationException(_localizer["WrongExtension"]);
            }

            // The config is looked up only after the extension check, so a wrong extension fails
            // before a missing config does.
            var cacheExist = _cache.TryGetValue(cacheSourceConfigName,
                out SourceRequest? sourceConfig);

            if (!cacheExist)
                throw new NotFoundException(_localizer["ImportingDataNotFound"].ToString());

            // The structure's Name becomes dataSetListName for the parser, and its Fields become
            // the catalog columns in CatalogImport.
            var catalogDto = await _dataSetQueryFacade.GetDatasetStructureAsync(dataSetId, user, cToken);

            // Open File Import
            _fileDataSetsTablesData = datasourceTypeId switch
            {
                DataSourceType.Excel => await ConvertDataSetsFile.ConvertExcelFileToData(file,
                    cToken,
                    sheetName: sourceConfig!.SourceParameter,
                    matchColumn: sourceConfig.MatchingColumns.Select(x => new MatchDataSetField
                    {
                        ColumnAlias = x.ColumnAlias,
                        ColumnName = x.ColumnName,
                        FileIndexColumn = x.FileIndexColumn,
                        FileColumnAlias = x.FileColumnAlias
                    }).ToArray(),
                    firstRowIsNotHeader: sourceConfig.FirstRowIsNotHeader,
                    dataSetListName: catalogDto.Name
                ),
                DataSourceType.CSV => await ConvertDataSetsFile.ConvertCsvFileToData(file,
                    cToken,
                    matchColumn: sourceConfig!.MatchingColumns.Select(x => new MatchDataSetField
                    {
                        ColumnAlias = x.ColumnAlias,
                        ColumnName = x.ColumnName,
                        FileIndexColumn = x.FileIndexColumn,
                        FileColumnAlias = x.FileColumnAlias
                    }).ToArray(),
                    firstRowIsNotHeader: sourceConfig.FirstRowIsNotHeader,
                    dataSetListName: catalogDto.Name,
                    delimiter: sourceConfig.SourceParameter
                ),
                _ => throw new ValidationException(_localizer["WrongExtension"])
            };

            // Command data for this file is cached only when no violations were recorded; the
            // metric is returned either way.
            var metric = await CatalogImport(file.FileName, catalogDto, isNeedRemoveExistData, user, cToken);

            return metric;
        }
    }
}

/*
 * Turns an import plan cached under the file name into dataset commands and runs them, and builds
 * the add/delete plan for datasets keyed by several fields. UploadDataSetsData queues add, delete
 * and update commands for each dataset not marked to skip, executes the whole queue, then evicts
 * the cached plan. PrepareDatasetsDataWithCompositeKeysToCommands compares primary-key values of
 * stored rows against the uploaded file's table and returns delete keys, rows to add and
 * per-dataset metrics. It reads the shared fields _errorsDataSetsIds, _rulesViolations and
 * _fileDataSetsTablesData, so they must be filled before it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Localization;
using NReco.Csv;
using WelveLia.Application.Commands.DataSets.Interfaces;
using WelveLia.Application.Common.Caching;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Application.Specifications.OHS.FileOhsTables;
using WelveLia.Domain.Common.Enums;
using WelveLia.Helpers.DataSets.Import;
using WelveLia.Shared.Helpers;

namespace WelveLia.Services.DataSets.Import;
public partial class DataSetImportService : IDataSetImportService
{
    public async Task UploadDataSetsData(string fileName, Dictionary<string, bool> dataSetsIdToSkipImport, DataSetType datasetsType, CancellationToken cToken)
    {
        // A missing or expired cache entry leaves commandsData null, which is reported as a
        // validation error before any command is queued.
        _cache.TryGetValue(fileName, out DataSetCommandsData? commandsData);
        if (commandsData is null)
        {
            throw new ValidationException(_localizer["DataForCommandsIsEmpty"]);
        }
        foreach (var (dataSetId, datasetsData) in commandsData.DatasetsDataResponse)
        {
            // Every dataset id in the plan needs an entry here, keyed by Guid.ToString(); a
            // missing key makes the dictionary indexer throw. A value of true skips that dataset
            // entirely.
            if (dataSetsIdToSkipImport[dataSetId.ToString()])
            {
                continue;
            }
            // Commands are only queued on the invoker here. Nothing reaches storage until
            // ExecuteAllAsync, and empty lists queue no command.
            if (datasetsData.RowsToAdd.Count > 0)
            {
                var addCommand = _commandFactory.CreateAddRowsCommand(dataSetId, datasetsData.RowsToAdd, datasetsType);
                _commandInvoker.AddCommand(addCommand);
            }
            if (datasetsData.KeysToDelete.Count > 0)
            {
                var deleteCommand = _commandFactory.CreateDeleteRowsCommand(dataSetId, datasetsData.KeysToDelete, datasetsType);
                _commandInvoker.AddCommand(deleteCommand);
            }
            if (datasetsData.RowsToUpdate.Count > 0)
            {
                var updateCommand = _commandFactory.CreateUpdateRowsCommand(dataSetId, datasetsData.RowsToUpdate, datasetsType, null);
                _commandInvoker.AddCommand(updateCommand);
            }
        }
        // These datasets get no update step. A changed row shows up as a deleted key plus an added
        // row, and deletes are queued ahead of adds.
        foreach (var (dataSetId, datasetsData) in commandsData.DatasetsDataWithCompositeKeysResponse)
        {
            if (dataSetsIdToSkipImport[dataSetId.ToString()])
            {
                continue;
            }
            if (datasetsData.KeysToDelete.Count > 0)
            {
                var deleteCommand = _commandFactory.CreateDeleteCompositePkRowsCommand(dataSetId, datasetsData.KeysToDelete);
                _commandInvoker.AddCommand(deleteCommand);
            }

            if (datasetsData.RowsToAdd.Count > 0)
            {
                var addCommand = _commandFactory.CreateAddRowsCommand(dataSetId, datasetsData.RowsToAdd, datasetsType);
                _commandInvoker.AddCommand(addCommand);
            }
        }
        // If execution throws, the cache entry is not removed, so the same plan stays available
        // under the file name.
        await _commandInvoker.ExecuteAllAsync(cToken);

        await _cache.RemoveAsync(fileName, cToken);
    }

    private (Dictionary<Guid, DatasetsDataWithCompositeKeys>, Dictionary<Guid, DataSetImportMetric>) PrepareDatasetsDataWithCompositeKeysToCommands(List<DataSetDataResponseDto> dataSetsData, List<DataSetDto> datasetsWithCompositeKeys, List<DataSetDto> datasetsWithoutCompositeKeys, bool isNeedRemoveExistData = true)
    {
        Dictionary<Guid, DatasetsDataWithCompositeKeys> prepareDataToCommands = [];
        Dictionary<Guid, DataSetImportMetric> prepareMetrics = [];
        // Datasets that some dataset without composite keys names as a parent relationship sort
        // first, because true orders above false in a descending sort. The sort is stable, so the
        // rest keep their input order.
        datasetsWithCompositeKeys = [.. datasetsWithCompositeKeys.OrderByDescending(dataset => datasetsWithoutCompositeKeys.Any(ds => ds.ParentRelationships.Any(pr => pr.RelationDatasetId == dataset.Id)))];

        foreach (var dataSet in datasetsWithCompositeKeys)
        {
            if (_errorsDataSetsIds.Contains(dataSet.Id))
            {
                // Only error-level violations drop the dataset. It then gets a metric with empty
                // key lists and no commands, while warnings let it continue.
                if (_rulesViolations[dataSet.Id].Any(x => x.ErrorType == ViolationRuleErrorTypes.Error))
                {
                    prepareMetrics.Add(dataSet.Id, new DataSetImportMetric
                    {
                        DataSetName = dataSet.Name,
                        RowsKeysToAdd = [],
                        RowsKeysToDelete = [],
                        RowsKeysToUpdate = [],
                        RulesViolation = _rulesViolations[dataSet.Id]
                    });
                    continue;
                }
            }

            var sanitizeDataSetName = dataSet.Name.SanitizeName();
            var fileDataSetTable = _fileDataSetsTablesData.FirstOrDefault(x => x.Name == dataSet.Name);
            // A dataset with no table of the same name in the file gets neither a command entry
            // nor a metric.
            if (fileDataSetTable is null)
            {
                continue;
            }
            var dataSetData = dataSetsData.First(x => x.DataSetName == dataSet.Name);
            var fileDataSetsRows = fileDataSetTable.Rows.Select(x => (Dictionary<string, object>)x.Columns).ToArray();
            var dataSetFields = dataSetData.Fields.Where(x => x.IsPrimaryKey).ToArray();
            var primaryKeyIds = dataSetFields.Select(x => x.Id).ToArray();
            // In the stored key fields' order, the order in which the preview's rows match the keys.
            var primaryKeyNames = primaryKeyIds.Select(id => dataSet.Fields.First(x => x.Id == id).Name).ToArray();
            var primaryKeyAliases = dataSetFields.Select(x => x.Alias).ToArray();
            // ToDictionary throws if two key fields share a name or an alias.
            var primaryKeysNamesOnAliases = dataSet.Fields.Where(x => primaryKeyIds.Contains(x.Id)).ToDictionary(x => x.Name, x => x.Alias);
            var primaryKeysAliasesOnNames = dataSet.Fields.Where(x => primaryKeyIds.Contains(x.Id)).ToDictionary(x => x.Alias, x => x.Name);
            // Stored rows are read by "<sanitized dataset name>.<field name>" and file rows by
            // alias. For example, with sanitized name "S", field "code" and alias "Code", the
            // stored value is row["S.code"] and the file value is row["Code"].
            var rowsToKeyFromDb = dataSetData.Data.Select(row => primaryKeyNames.ToDictionary(name => name, name => row[sanitizeDataSetName + "." + name])).ToList();
            var rowsToKeyAliasFromDb = dataSetData.Data.Select(row => primaryKeyAliases.ToDictionary(alias => alias, alias => row[sanitizeDataSetName + "." + primaryKeysAliasesOnNames[alias]])).ToList();
            var rowsToKeyFromFile = fileDataSetsRows.Select(row => primaryKeyNames.ToDictionary(name => name, name => row[primaryKeysNamesOnAliases[name]])).ToList();
            var rowsToKeyAliasFromFile = fileDataSetsRows.Select(row => primaryKeyAliases.ToDictionary(alias => alias, alias => row[alias])).ToList();
            // Deletes are matched on name-keyed dictionaries, while added rows are built from
            // alias-keyed ones so they carry the file's column aliases.
            var keysToDelete = ImportOrgStructureHelper.GetKeysToDelete(rowsToKeyFromDb, rowsToKeyFromFile);
            var rowsToAdd = ImportOrgStructureHelper.GetCompositePkRowsToAdd(rowsToKeyAliasFromDb, rowsToKeyAliasFromFile);

            // With isNeedRemoveExistData false, stored rows missing from the file are kept and
            // only new rows are added. The metric below reports no deletes in that case.
            prepareDataToCommands.Add(dataSet.Id, new DatasetsDataWithCompositeKeys { KeysToDelete = isNeedRemoveExistData ? keysToDelete : [], RowsToAdd = rowsToAdd });
            var rowsKeysToAdd = rowsToAdd.Select(x => x.Values.Select(v => v.ToString()).ToList()).ToList();
            var rowsKeysToDelete = keysToDelete.Select(x => x.Values.ToList()).ToList();
            prepareMetrics.Add(dataSet.Id, new DataSetImportMetric
            {
                DataSetName = dataSet.Name,
                RowsKeysToAdd = rowsKeysToAdd,
                RowsKeysToDelete = isNeedRemoveExistData ? rowsKeysToDelete : [],
                RowsKeysToUpdate = [],
                RulesViolation = _rulesViolations[dataSet.Id]
            });
        }

        return (prepareDataToCommands, prepareMetrics);
    }
}

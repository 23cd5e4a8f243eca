/*
 * Prepares organisation-structure catalog data sets for import from an uploaded file.
 * GetOrgStructureRowsForImport loads all rows of each requested data set, computes its change rows
 * against the file table with the same name, and returns them keyed by data set name in display
 * order. OssImport loads the whole structure, splits data sets by primary-key count, validates
 * columns and spreads blocking violations through CascadeBlockTables. It then caches the prepared
 * commands under the file name for 15 minutes and returns per-data-set metrics with a flag for
 * rows to delete that have dependents. Both methods write shared instance fields
 * (_fileDataSetsTablesData, _rulesViolations) that the helper calls read.
 */
using Microsoft.AspNetCore.Hosting;
using Npgsql;
using NReco.Csv;
using WelveLia.Application.Common.Caching;
using WelveLia.Application.Common.Interfaces;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Application.Specifications.OHS;
using WelveLia.Application.Specifications.OHS.FileOhsTables;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Helpers.DataSets.Import;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.DataSets.Import;

public partial class DataSetImportService : IDataSetImportService
{
    /// <summary>
    /// Compared case-insensitively, so ".XLSX" matches as well as ".xlsx".
    /// </summary>
    private static readonly HashSet<string> ExcelAllowedExtensions = new(StringComparer.OrdinalIgnoreCase) { ".xls", ".xlsx", ".csv" };
    private static readonly HashSet<ViolationRuleTypes> GroupableViolationTypes = new()
    {
        ViolationRuleTypes.UniqueDataSetRowWithinUploadedFile,
        ViolationRuleTypes.UniqueDataSetRowWithinSpecificDataSet,
        ViolationRuleTypes.DataSetRowReferenceToNonExistentRow,
        ViolationRuleTypes.DataSetRowNonExisting,
    };


    public async Task<Dictionary<string, OrgStructureDataForImport>> GetOrgStructureRowsForImport(List<FileTableSpecification> fileDataSetsTablesData, GetOrgStructForImportRequest request, UserDto user, CancellationToken cancellationToken)
    {
        Dictionary<string, OrgStructureDataForImport> res = [];
        // One pass per requested data set; each pass issues its own full data query.
        foreach ((Guid dataSetId, DataSetImportMetric importMetric) in request.DataSetImportMetric)
        {
            // PageSize int.MaxValue returns every row in a single page instead of paging.
            var dataSetData = await _dataSetQueryFacade.GetDataAsync(dataSetId, new DataSetDataRequestDto()
            {
                PageSize = int.MaxValue,
                DataSetType = DataSetType.Catalog
            }, user, cancellationToken);
            // The instance field is overwritten with the same list on every pass, so it must hold
            // the current file tables before CalculateDataSetChangeRows runs.
            _fileDataSetsTablesData = fileDataSetsTablesData;
            var dataSetChangeRows = new List<DataSetChangeRow>();
            // The match is an exact, case-sensitive name comparison. When no file table has that
            // name, an empty specification is used instead of null.
            FileTableSpecification fileDataSetTableData = _fileDataSetsTablesData.FirstOrDefault(x => x.Name == dataSetData.DataSetName) ?? new FileTableSpecification();

            // dataSetChangeRows is passed in empty and its Count is read below as
            // DataSetChangeRowsCount, while the returned list becomes UniqueDataSetChangeRows.
            List<DataSetChangeRow> dataSetChangeRowsLocal = await CalculateDataSetChangeRows(request.RowsType, request.NeedRemoveExistRows, dataSetData, importMetric, fileDataSetTableData, dataSetChangeRows, DataSetType.Catalog, cancellationToken);
            List<DataSetChangeRow> uniqueDataSetChangeRows = dataSetChangeRowsLocal;
            // Keyed by name, so a later data set with the same name replaces the earlier entry.
            res[dataSetData.DataSetName] = new OrgStructureDataForImport()
            {
                Fields = dataSetData.Fields,
                UniqueDataSetChangeRows = uniqueDataSetChangeRows,
                DataSetChangeRowsCount = dataSetChangeRows.Count,
                DisplayOrder = dataSetData.DisplayOrder,
            };
        }

        // Rebuilding after sorting relies on a freshly filled Dictionary enumerating in insertion
        // order. For example, display orders 3, 1, 2 come back as 1, 2, 3.
        return res
            .OrderBy(x => x.Value.DisplayOrder)
            .ToDictionary(x => x.Key, x => x.Value);
    }

    private async Task<DataSetImportMetricWithDependenciesFlag> OssImport(string fileName, UserDto user, CancellationToken cToken, bool isNeedRemoveExistData)
    {
        List<DataSetDataResponseDto> dataSetsData = [];
        var orgStructure = await _dataSetQueryFacade.GetOrgStructureSkeletonAsync(cToken);

        foreach (var dataSet in orgStructure.DataSets)
        {
			var dataSetData = await _dataSetQueryFacade.GetDataAsync(dataSet.Id, new DataSetDataRequestDto()
			{
				PageSize = int.MaxValue,
				DataSetType = DataSetType.Catalog
			}, user, cToken);
			dataSetsData.Add(dataSetData);

			// Every data set gets a violation list, even an empty one, before validation and
			// cascading run. An empty list counts as all-Warning in CascadeBlockTables, so that
			// data set does not spread blocking.
			if(!_rulesViolations.TryGetValue(dataSet.Id, out var rules))
			{
                rules = [];
				_rulesViolations[dataSet.Id] = rules;
			}
        }
        List<DataSetDto> datasetsWithCompositeKeys = [];
        List<DataSetDto> datasetsWithoutCompositeKeys = [];
        foreach (var dataSet in orgStructure.DataSets)
        {
           var fields = dataSet.Fields.Where(x => x.IsPrimaryKey).ToArray();
           // More than one primary-key field marks a composite key. Data sets with zero or one key
           // field go to the non-composite list.
           if (fields.Length > 1)
           {
                datasetsWithCompositeKeys.Add(dataSet);
           
           }
           else
           {

               datasetsWithoutCompositeKeys.Add(dataSet);
           }
        }

        // Validation runs only after the data of all data sets has been loaded.
        ValidateAndConvertColumns(dataSetsData, DataSetType.Catalog, isNeedRemoveExistData);


        // Both maps use ToDictionary and throw if two data sets share an id or a display order.
        // The second map lets the cascade find a dependent table by its display order.
        var dataSetsIdOnDisplayOrder = orgStructure.DataSets.ToDictionary(x => x.Id, x => x.DisplayOrder);
        var dataSetsDisplayOrderOnId = orgStructure.DataSets.ToDictionary(x => x.DisplayOrder, x => x.Id);

        //каскадная блокировка залежных таблиц
        CascadeBlockTables(orgStructure.OrgStructureTemplate, dataSetsIdOnDisplayOrder, dataSetsDisplayOrderOnId, [.. orgStructure.DataSets.Select(x => x.Id)]);

        var (datasetsData, metricsDatasetData) = PrepareDataToCommands(dataSetsData, datasetsWithoutCompositeKeys, isNeedRemoveExistData);
        // The composite-key preparation also receives the non-composite list alongside its own
        // data sets.
        var (datasetsDataWithCompositeKeys, metricsDatasetsWithCompositeKeys) = PrepareDatasetsDataWithCompositeKeysToCommands(
            dataSetsData, datasetsWithCompositeKeys, datasetsWithoutCompositeKeys, isNeedRemoveExistData);

        // The cache key is the uploaded file name, so a second import of the same name replaces
        // the entry. Ids missing from the order map sort as 0, ahead of order 1.
        await _cache.SetAsync(fileName, new DataSetCommandsData()
        {
            DatasetsDataResponse = datasetsData
                .OrderBy(x => dataSetsIdOnDisplayOrder.TryGetValue(x.Key, out var d) ? d : 0)
                .ToDictionary(x => x.Key, x => x.Value),
            DatasetsDataWithCompositeKeysResponse =  datasetsDataWithCompositeKeys
                .OrderBy(x => dataSetsIdOnDisplayOrder.TryGetValue(x.Key, out var d) ? d : 0)
                .ToDictionary(x => x.Key, x => x.Value)
        }, TimeSpan.FromMinutes(15), cToken);

		// ToDictionary throws if the same data set id appears in both metric sets.
		var metrics = metricsDatasetData.Concat(metricsDatasetsWithCompositeKeys).ToDictionary();

		foreach (var (rId, listRules) in _rulesViolations)
		{
			// Violations recorded for an id that has no metric are not attached anywhere.
			if(metrics.TryGetValue(rId, out var metric)) 
                metric.RulesViolation = GroupViolationRules(listRules);
        }

        // Only non-composite data sets with at least one row key to delete query for dependencies.
        // The first positive answer ends the loop, so later data sets are not queried.
        bool hasAnyDependencies = false;
        foreach (var dataSet in datasetsWithoutCompositeKeys)
        {
            var metric = metrics.TryGetValue(dataSet.Id, out var m) ? m : null;
            if (metric is null)
                continue;

            var rowsKeysToDeleteCount = metric.RowsKeysToDelete.Count;
            bool hasAnyDependenciesIn = false;
            if (rowsKeysToDeleteCount > 0)
                hasAnyDependenciesIn = await _dataSetQueryFacade.HasAnyDependenciesInDataSetAsync(dataSet.Id, DataSetType.Catalog, cToken);

            if(hasAnyDependenciesIn)
            {
                hasAnyDependencies = true;
                break;
			}
           
        }

        return new()
        {
            HasDependencies = hasAnyDependencies,
            Metrics = metrics
        };
    }



    /// <summary>
    /// Adds a blocking violation to the data sets that depend on each failing data set, using fixed
    /// display-order chains per template. Templates other than SimplePattern and FlexiblePattern
    /// add nothing.
    /// </summary>
    private void CascadeBlockTables(OrgStructureTemplate orgStructureTemplate, Dictionary<Guid, int> dataSetsIdOnDisplayOrder, Dictionary<int, Guid> dataSetsDisplayOrderOnId, Guid[] dataSetIds)
    {
        foreach (var dataSetId in dataSetIds)
        {
            // A data set with no entry at all is not skipped and still spreads blocking. An empty
            // list passes All and is skipped.
            if (_rulesViolations.TryGetValue(dataSetId, out var rules))
            {
                // Blocking spreads only from a data set that has at least one violation other than
                // Warning.
                if (rules.All(x => x.ErrorType == ViolationRuleErrorTypes.Warning))
                    continue;
            }

            switch (orgStructureTemplate)
            {
                case OrgStructureTemplate.SimplePattern:
                    {
                        // continue here moves to the next data set in the foreach, not out of the
                        // switch.
                        if (!dataSetsIdOnDisplayOrder.TryGetValue(dataSetId, out var displayOrder))
                            continue;

                        switch (displayOrder)
                        {
                            // SimplePattern chain: order 1 blocks 2 and 3, order 2 blocks 3, and
                            // order 3 blocks nothing.
                            case 1:
                                {
                                    // When order 2 or 3 is absent, Guid.Empty is still passed on,
                                    // unlike BlockByOrder, which skips missing orders.
                                    var secondDataSetId = dataSetsDisplayOrderOnId.TryGetValue(2, out var dsId2) ? dsId2 : Guid.Empty;
                                    CreateViolationRuleWithoutSetErrorsDataSet(secondDataSetId);

                                    var thirdDataSetId = dataSetsDisplayOrderOnId.TryGetValue(3, out var dsId3) ? dsId3 : Guid.Empty;
                                    CreateViolationRuleWithoutSetErrorsDataSet(thirdDataSetId);
                                    break;
                                }
                            case 2:
                                {
                                    var thirdDataSetId = dataSetsDisplayOrderOnId.TryGetValue(3, out var dsId3) ? dsId3 : Guid.Empty;
                                    CreateViolationRuleWithoutSetErrorsDataSet(thirdDataSetId);
                                    break;
                                }
                        }

                        break;
                    }
                case OrgStructureTemplate.FlexiblePattern:
                    {
                        if (!dataSetsIdOnDisplayOrder.TryGetValue(dataSetId, out var displayOrder))
                            continue;

                        // FlexiblePattern chain. For example, a failing order 6 blocks 7, 8 and 9,
                        // while orders 7, 8 and 9 block nothing.
                        switch (displayOrder)
                        {
                            case 1:
                                {
                                    BlockByOrder(4);
                                    BlockByOrder(5);
                                    BlockByOrder(7);
                                    BlockByOrder(8);
                                    BlockByOrder(9);

                                    break;
                                }
                            case 2:
                                {
                                    BlockByOrder(4);
                                    BlockByOrder(5);
                                    BlockByOrder(8);
                                    BlockByOrder(9);
                                    break;
                                }
                            case 3:
                                {
                                    BlockByOrder(5);
                                    BlockByOrder(9);
                                    break;
                                }

                            case 4:
                                {
                                    BlockByOrder(5);
                                    BlockByOrder(8);
                                    BlockByOrder(9);


                                    break;
                                }
                            case 5:
                                {
                                    BlockByOrder(9);
                                    break;
                                }
                            case 6:
                                {
                                    BlockByOrder(7);
                                    BlockByOrder(8);
                                    BlockByOrder(9);

                                    break;
                                }
                        }
                        break;
                    }
                default:
                    break;
            }
        }

        // Local function over dataSetsDisplayOrderOnId. It does nothing when no data set has the
        // requested display order.
        void BlockByOrder(int dependentDisplayOrder)
        {
            if (dataSetsDisplayOrderOnId.TryGetValue(dependentDisplayOrder, out var dsId))
            {
                CreateViolationRuleWithoutSetErrorsDataSet(dsId);
            }
		}
	}
}

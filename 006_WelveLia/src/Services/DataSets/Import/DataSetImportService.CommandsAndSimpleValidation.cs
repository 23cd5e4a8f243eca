/*
 * Validates spreadsheet tables against their datasets and turns them into per-dataset import
 * plans. SimpleValidateAndConvertColumns pairs each dataset with the file table of the same name.
 * It records violations for missing key, required or (for org structure) any database columns, and
 * converts cell values in place. It also flags self-references, reference cycles and duplicates in
 * unique columns, and collects primary-key values. PrepareDataToCommands reads the same shared
 * file tables and recorded violations, then compares file keys with database keys to build add,
 * update and delete sets plus metrics. HasCycle is the recursive walk behind the cycle check.
 */
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Specifications.OHS.FileOhsTables;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Domain.Common.Enums;
using WelveLia.Shared.Helpers;

namespace WelveLia.Services.DataSets.Import;

public partial class DataSetImportService : IDataSetImportService
{
    (Dictionary<Guid, Helpers.DataSets.Import.DatasetsData> importData, Dictionary<Guid, DataSetImportMetric> metrics)
        PrepareDataToCommands(List<DataSetDataResponseDto> dataSetsData, List<DataSetDto> datasets, bool isNeedRemoveExistData = true)
    {
        // Both results are keyed by dataset id; a dataset whose name matches no file table gets no
        // entry in either.
        var metrics = new Dictionary<Guid, DataSetImportMetric>();
        var dataSetsImportData = new Dictionary<Guid, Helpers.DataSets.Import.DatasetsData>();
        foreach (var dataSet in datasets)
        {
            if (_errorsDataSetsIds.Contains(dataSet.Id))
            {
                // Only violations of type Error stop a dataset here; a dataset in the error set
                // with only other violation types is planned like any other. A stopped dataset
                // still gets a metric with empty key lists so its violations are reported.
                var hasCritical = _rulesViolations[dataSet.Id].Any(x => x.ErrorType == ViolationRuleErrorTypes.Error);
                if (hasCritical)
                {
                    metrics.Add(dataSet.Id, new DataSetImportMetric
                    {
                        DataSetName = dataSet.Name,
                        RowsKeysToAdd = new List<List<string>>(),
                        RowsKeysToDelete = new List<List<string>>(),
                        RowsKeysToUpdate = new List<List<string>>(),
                        RulesViolation =_rulesViolations[dataSet.Id]
                    });
                    continue;
                }
            }

            // Indexes file tables by name; ToDictionary throws if two tables share a name.
            var fileDataSetsTablesDataDict = _fileDataSetsTablesData.ToDictionary(x => x.Name);
            if (fileDataSetsTablesDataDict.TryGetValue(dataSet.Name, out var fileDataSetData))
            {
                // First throws if the database data has no entry with this dataset name, and the
                // primary-field lookup below likewise requires a primary-key field.
                var destinationData = dataSetsData.First(x =>
                    x.DataSetName == dataSet.Name); 
                var fileData = fileDataSetData.Rows.Select(x => (Dictionary<string, object>)x.Columns).ToArray();
                var primaryField = destinationData.Fields.First(x => x.IsPrimaryKey);
                var primaryKeyName = primaryField.Name;
                var primaryKeyAlias = primaryField.Alias;
                // Aliases of all foreign-key fields, passed to both helpers as composite keys.
                var compositeKeys =
                    destinationData.Fields.Where(x => x.IsForeignKey).Select(x => x.Alias).ToArray();

                // Database rows are read by field Name, file rows by Alias. A file row without the
                // key column contributes an empty string, so several such rows collapse into one
                // set entry.
                var dbPrimaryKeys = destinationData.Data.Select(x => x[primaryKeyName]).ToList();
                var excelPrimaryKeys =
                    fileData.Select(
                        x => x.TryGetValue(primaryKeyAlias, out var val) ? val?.ToString() : string.Empty).ToList();
                var dbKeysSet = new HashSet<string>(dbPrimaryKeys);
                var excelKeysSet = new HashSet<string>(excelPrimaryKeys);
                // Set difference: with database keys {1,2,3} and file keys {2,3,4}, key 1 is
                // deleted, while 4 as a candidate to add and 2, 3 as candidates to update are left
                // to the helpers.
                var keysToDelete = dbKeysSet.Except(excelKeysSet).ToList();
                // The first list returned here is handed to GetRowsToUpdate and is what the
                // metrics report as keys to add.
                var (rowsWithUnresolvedFkFormulas, rowsToAdd) =
                    Helpers.DataSets.Import.ImportOrgStructureHelper.GetRowsToAdd(dbKeysSet, excelKeysSet,
                        primaryKeyAlias, fileData, compositeKeys);
                var (rowsToUpdate, rowsWithUnresolvedUpdateFkFormulas) =
                    Helpers.DataSets.Import.ImportOrgStructureHelper.GetRowsToUpdate(dbKeysSet, excelKeysSet,
                        rowsWithUnresolvedFkFormulas, fileData, destinationData, primaryKeyName, primaryKeyAlias,
                        compositeKeys);

                // When isNeedRemoveExistData is false, deletions are dropped from both the plan
                // and the metric, so rows missing from the file are kept.
                dataSetsImportData.Add(dataSet.Id,
                    new Helpers.DataSets.Import.DatasetsData
                    {
                        RowsToAdd = rowsToAdd,
                        KeysToDelete = isNeedRemoveExistData ? keysToDelete : new List<string>(),
                        RowsToUpdate = rowsToUpdate    
                    });
                // Each key is wrapped in a one-element list, the shape the metric's key lists use;
                // a row lacking the key column yields an empty string.
                var rowsKeysToAdd = rowsWithUnresolvedFkFormulas
                    .Select(row => new List<string>(){row.TryGetValue(primaryKeyAlias, out var val) ? val?.ToString() : string.Empty}).ToList();
                
                var rowsKeysToUpdate = rowsWithUnresolvedUpdateFkFormulas
                    .Select(row => new List<string>(){row.TryGetValue(primaryKeyAlias, out var val) ? val?.ToString() : string.Empty}).ToList();
                
                var rowsKeysToDelete = keysToDelete
                    .Select(x => new List<string>(){x.ToString()}).ToList();
                
                metrics.Add(dataSet.Id,
                    new()
                    {
                        DataSetName = dataSet.Name, 
                        RowsKeysToAdd = rowsKeysToAdd, 
                        RowsKeysToDelete = isNeedRemoveExistData ? rowsKeysToDelete : new List<List<string>>(),
                        RowsKeysToUpdate = rowsKeysToUpdate, 
                        RulesViolation = _rulesViolations[dataSet.Id]
                    });
            }
        }

        return (dataSetsImportData, metrics);
    }

    private bool HasCycle(ExcelRowDataSpecification currentRow, string pkFieldAlias, string fkFieldAlias,
    List<ExcelRowDataSpecification> allRows, HashSet<string> visited, int maxDepth)
{
    // After 100 hops from the caller the chain is treated as acyclic, so a longer loop is not
    // reported.
    if (maxDepth <= 0) return false; 
    
    // A row without a key value ends the walk with no cycle.
    string currentPk = currentRow.Columns.TryGetValue(pkFieldAlias, out var pk) ? pk?.ToString() : null;
    if (currentPk == null) return false;

    // Revisiting a key already on the current path means the chain loops. This also fires when the
    // start row only leads into a loop: for A→B→C→B, walking from A reaches B a second time and
    // returns true.
    if (!visited.Add(currentPk))
    {
        return true;
    }

    string currentFk = currentRow.Columns.TryGetValue(fkFieldAlias, out var fk) ? fk?.ToString() : null;
    
    // An empty parent reference ends the chain; the key is removed so visited is left as it was
    // found.
    if (string.IsNullOrEmpty(currentFk))
    {
        visited.Remove(currentPk);
        return false;
    }

    // The parent is the first row whose key text equals this row's reference text, so values must
    // render the same through ToString.
    var nextRow = allRows.FirstOrDefault(x =>
        x.Columns.TryGetValue(pkFieldAlias, out var val) && val?.ToString() == currentFk);

    // A reference to a key not present in the file ends the chain without a cycle.
    if (nextRow == null)
    {
        visited.Remove(currentPk);
        return false;
    }
    
    bool result = HasCycle(nextRow, pkFieldAlias, fkFieldAlias, allRows, visited, maxDepth - 1);
    
    // Backtracking keeps the set equal to the current path, so it is empty again when the
    // outermost call returns.
    visited.Remove(currentPk);
    return result;
}
    
    /// <summary>
    /// Violations are recorded through CreateViolationRule rather than thrown.
    /// dataSetsPrimaryKeysListsFromExcel is filled as output, keyed by dataset name, then by column
    /// alias.
    /// </summary>
    private void SimpleValidateAndConvertColumns(
        List<DataSetDataResponseDto> dataSetsData,
        Dictionary<string, Dictionary<string, List<object>>> dataSetsPrimaryKeysListsFromExcel, 
        DataSetType dataSetType, 
        bool isNeedRemoveExistData)
    {
        foreach (var dataSet in dataSetsData)
        {
            var dataSetInExcel = _fileDataSetsTablesData.FirstOrDefault(ds => ds.Name == dataSet.DataSetName);
            // Datasets absent from the file are neither validated nor given a key entry.
            if (dataSetInExcel == null) continue;

            var sanitizedDataSetName = NamingHelper.SanitizeName(dataSet.DataSetName);
            var rows = dataSetInExcel.Rows.Select(x => (Dictionary<string, object>)x.Columns).ToArray();
            // Only org-structure datasets require every database column in the file; the key and
            // required column checks apply to all types.
            if (dataSetType == DataSetType.OrgStructure)
            {
                bool isExistFieldsDbInExcel = Helpers.DataSets.Import.ImportOrgStructureHelper.CheckEveryDbColumnExistInExcel(rows, dataSet.Fields, sanitizedDataSetName);
                if (!isExistFieldsDbInExcel)
                {
                    CreateViolationRule(dataSet.Id, ViolationRuleTypes.DbColumnMissingInExcel);
                }
            }

            bool isExistPkFieldsDbInExcel =
                Helpers.DataSets.Import.ImportOrgStructureHelper.CheckPkDbColumnExistInExcel(rows, dataSet.Fields);
            if (!isExistPkFieldsDbInExcel)
            {
                CreateViolationRule(dataSet.Id, ViolationRuleTypes.PkDbColumnMissingInExcel);
            }

            bool isExistRequiredFieldsDbInExcel =
                Helpers.DataSets.Import.ImportOrgStructureHelper.CheckRequiredDbColumnExistInExcel(rows, dataSet.Fields);
            if (!isExistRequiredFieldsDbInExcel)
            {
                CreateViolationRule(dataSet.Id, ViolationRuleTypes.RequiredDbColumnMissingInExcel);
            }

            ExcludeUnusedExcelColumn(rows, dataSet.Fields, sanitizedDataSetName);
            // Lookup is by alias because file columns are named by alias; ToDictionary throws on
            // duplicate aliases.
            var dbFieldDict = dataSet.Fields.ToDictionary(f => f.Alias);
            var uniqueValuesTracker = new Dictionary<string, HashSet<object>>();
            // Replaces any key lists from an earlier call for this dataset name.
            dataSetsPrimaryKeysListsFromExcel[dataSet.DataSetName] = new();

            var rowsToRemove = new HashSet<ExcelRowDataSpecification>();

            // Counter of processed rows starting at 1, passed to conversion and uniqueness
            // violations; rows skipped for lacking the key column do not advance it.
            int row = 1;
            foreach (var rowSpec in dataSetInExcel.Rows)
            {
                var pkField = dataSet.Fields.First(x => x.IsPrimaryKey);
                // Rows without the primary-key column get no conversion and no checks.
                if (!rowSpec.Columns.TryGetValue(pkField.Alias, out var rowId)) continue;
                foreach (var (excelColName, rawValue) in rowSpec.Columns)
                {
                    if (dbFieldDict.TryGetValue(excelColName, out var dbField))
                    {
                        var convertedValue = ConvertValueToExpectedType(rawValue, dbField, dataSet.Id, rowId, row);
                        // The converted value is written back into the row object held in
                        // _fileDataSetsTablesData, so later checks in this loop and
                        // PrepareDataToCommands read it.
                        rowSpec.Columns[excelColName] = convertedValue;
                       
                        // Only foreign keys outside a composite primary key, with a non-null raw
                        // value, are checked for self-reference.
                        if (dbField?.IsForeignKey == true && 
                            !dbField.IsPartOfCompositePrimaryKey && 
                            rawValue != null)
                        {
                            bool isInReferenceError = false;

                            // The field counts as self-referencing when its first child
                            // relationship's parent is this same dataset.
                            if (dbField.ChildRelationships?.FirstOrDefault()?.ParentDataSetId == dataSet.Id)
                            {
                                // A reference equal to the row's own key, compared as text, is a
                                // direct self-reference and skips the cycle walk.
                                if (convertedValue?.ToString() == rowSpec.Columns[pkField.Alias]?.ToString())
                                {
                                    CreateViolationRule(dataSet.Id, ViolationRuleTypes.SelfReferenceViolation, excelColName, rowId);
                                    isInReferenceError = true;
                                }

                                if (!isInReferenceError)
                                {
                                    // A fresh path set per cell; the walk starts at this row and
                                    // follows this reference column.
                                    var visitedPath = new HashSet<string>();

                                    if (HasCycle(rowSpec, pkField.Alias, 
                                        dbField.Alias, dataSetInExcel.Rows, visitedPath, 100))
                                    {
                                        CreateViolationRule(dataSet.Id, ViolationRuleTypes.RecursiveSelfReference, excelColName, rowId);
                                    }
                                }
                            }
                        }

                        // Uniqueness is checked per column within the file only; nulls are ignored
                        // and repeats use object equality. For values 5, 7, 5 in one column, only
                        // the third row is reported.
                        if (dbField != null && dbField.IsUnique)
                        {
                            if (!uniqueValuesTracker.ContainsKey(excelColName))
                                uniqueValuesTracker[excelColName] = new HashSet<object>();

                            var seenValues = uniqueValuesTracker[excelColName];

                            if (convertedValue != null)
                            {
                                if (!seenValues.Add(convertedValue))
                                {
                                    CreateViolationRule(
                                        dataSet.Id, 
                                        ViolationRuleTypes.DuplicateValueInUniqueColumn, 
                                        excelColName, 
                                        row, 
                                        convertedValue);
                                }
                            }
                        }
                        
                        if (dbField != null && dbField.IsPrimaryKey)
                        {
                            // Every key value is appended in row order, duplicates and nulls
                            // included.
                            if (!dataSetsPrimaryKeysListsFromExcel[dataSet.DataSetName].ContainsKey(excelColName))
                                dataSetsPrimaryKeysListsFromExcel[dataSet.DataSetName][excelColName] = new List<object>();

                            var primaryKeyList = dataSetsPrimaryKeysListsFromExcel[dataSet.DataSetName][excelColName];
                            primaryKeyList.Add(convertedValue);
                        }
                    }
                }
                row++;

                // When existing data is kept, file rows matching a database record are collected
                // into rowsToRemove.
                if (!isNeedRemoveExistData)
                {
                    // The database key, read by field Name, is compared with the row's key as
                    // text; no match gives an empty record, for which identical stays false.
                    var dataRecord = dataSet.Data.FirstOrDefault(x => x[pkField.Name].ToString() == rowId?.ToString()) ?? new();
                    
                    var identical = false;
                    // Each database field is compared with the file cell under its alias. A field
                    // whose alias is missing from the row counts as matching, and the first
                    // differing value stops the loop. For record {Id:"1", Name:"A"} and row Name
                    // "B", identical ends false.
                    foreach (var (dbFieldName, value) in dataRecord)
                    {
                        var dataSetField = dataSet.Fields.FirstOrDefault(x => x.Name == dbFieldName);

                        var dataSetRow = rowSpec.Columns.TryGetValue(dataSetField.Alias, out var element);

                        if (dataSetRow && element?.ToString() != value)
                        {
                            identical = false;
                            break;
                        }

                        identical = true;
                    }

                    if (identical)
                        rowsToRemove.Add(rowSpec);
                }
            }
        }
    }
}

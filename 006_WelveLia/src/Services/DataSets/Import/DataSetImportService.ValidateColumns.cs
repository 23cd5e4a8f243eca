/*
 * Checks the parsed import tables against their DataSet field definitions and records a violation
 * for each duplicate key or unresolved reference. Existing key columns are loaded from the
 * database first. SimpleValidateAndConvertColumns then receives an empty map of file key columns,
 * and the reference checks below read from that map. Each file table that matches a DataSet by
 * name gets up to three passes: a duplicate check of the primary-key combination for additional
 * tables, then composite and single references found among the primary-key columns, checked row by
 * row, then single references outside the primary key, reported against the row's key values. A
 * referenced dataset or field missing from the definitions throws a localized exception and stops
 * the whole method.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Application.Specifications.OHS;
using WelveLia.Application.Specifications.OHS.FileOhsTables;
using WelveLia.Domain.Common.Enums;
using WelveLia.Helpers.DataSets.Import;
using WelveLia.Infrastructure.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveLia.Services.DataSets.Import;

/// <summary>
/// Сервис для импорта DataSet данных
/// </summary>
public partial class DataSetImportService : IDataSetImportService
{
    /// <summary>
    /// Relies on the instance fields _fileDataSetsTablesData, _rulesViolations and _localizer.
    /// isNeedRemoveExistData is only passed on to SimpleValidateAndConvertColumns.
    /// </summary>
    private void ValidateAndConvertColumns(List<DataSetDataResponseDto> dataSetsData, DataSetType dataSetType, bool isNeedRemoveExistData = true)
    {
        // Map of dataset name to column key to the list of that column's values. It starts empty
        // and is read only after SimpleValidateAndConvertColumns has been given it.
        Dictionary<string, Dictionary<string, List<object>>> dataSetsPrimaryKeyLists = [];

        // Built from the DataSet definitions before any file validation runs. Single-key lookups
        // below read this database map by field Name, but read the file map by field Alias.
        Dictionary<string, Dictionary<string, List<object>>> dataSetsPrimaryKeyListsFromDb = ImportOrgStructureHelper.GetDataSetsPrimaryKeysListsFromDb(dataSetsData);

        SimpleValidateAndConvertColumns(dataSetsData, dataSetsPrimaryKeyLists, dataSetType, isNeedRemoveExistData);

        // Tables are matched to definitions by DataSetName. A table with no matching definition is
        // skipped without a violation.
        foreach (var table in _fileDataSetsTablesData)
        {
            var dataSet = dataSetsData.FirstOrDefault(ds => ds.DataSetName == table.Name);
            if (dataSet is not null)
            {
                // 2. Выделяем колонки-ключи, колонки-простые ключи,  колонки-составные ключи и колонки ссылочные (ссылочные ключи)              
                // 2.1 Выделяем колонки первичного ключа
                var primaryKeysFields = dataSet.Fields.Where(x => x.IsPrimaryKey).ToArray();
                // primaryKeyIds and primaryKeyNames both filter dataSet.Fields in its own order,
                // so position k in each array refers to the same field.
                var primaryKeyIds = primaryKeysFields.Select(x => x.Id).ToArray();
                var primaryKeyNames = dataSet.Fields.Where(x => primaryKeyIds.Contains(x.Id)).Select(x => x.Name).ToArray();

                // Each row is a column dictionary keyed by field Alias, which is why every value
                // lookup below goes through the field's Alias.
                var rows = table.Rows.Select(x => x.Columns).ToArray();

                // One dictionary per row, keyed by the primary-key field Id as a string. A column
                // missing from the row gives null rather than an exception. For example, a key
                // field with Id 3 and a row holding "7" under its alias gives {"3": "7"}.
                var newKeys = rows.Select(row =>
                    primaryKeyIds.ToDictionary(
                        id => $"{id}",
                        id => row.TryGetValue(dataSet.Fields.First(field => field.Id == id).Alias, out var value) ? value : null))
                            .ToList();

                var primaryKeysNamesOnAliases = dataSet.Fields.Where(x => primaryKeyIds.Contains(x.Id)).ToDictionary(x => x.Name, x => x.Alias);

                // 2.2 Выделяем колонки ссылок родительской таблицы
                var allLinks = dataSet.Fields.Where(f => f.IsForeignKey).ToList();
                // Composite and single references are split here, and a field goes into exactly
                // one of the two lists. The third list also leaves out primary-key fields, because
                // those are already checked through newKeys in the per-row loop.
                var forenKeysCompositeLinks = allLinks.Where(f => f.IsPartOfCompositeForeignKey).ToList();
                var forenKeysSingleLinks = allLinks.Where(f => !f.IsPartOfCompositeForeignKey).ToList();
                var forenKeysSingleLinksButNotPrimary = allLinks.Where(f => f is not null && !f.IsPartOfCompositeForeignKey && !f.IsPrimaryKey).ToList();
                // Despite its name, this list holds the Ids of every single reference, including
                // those that are also primary keys. childAdditionalKeys is built from it, so every
                // field in forenKeysSingleLinksButNotPrimary has an entry there.
                var singleForeignKeysIdsButNotPrimary = forenKeysSingleLinks.Select(x => x.Id).ToList();

                HashSet<string> uniqueKeys = [];

                // Доп. таблица. Проверяем уникальность комбинации первичных ключей
                if (dataSet.IsAdditionalTable)
                {
                    // The name goes to the alias and the alias to the row value. A name with no
                    // alias looks up "" and yields null for that part of the key.
                    List<Dictionary<string, object>?> primaryKeysValues = rows.Select(row => primaryKeyNames.ToDictionary(name => name, name => row.TryGetValue(primaryKeysNamesOnAliases.TryGetValue(name, out var n) ? n : "", out var v) ? v : null)).ToList();
                    for (var j = 0; j < primaryKeysValues.Count; j++)
                    {
                        var dict = primaryKeysValues[j];
                        var values = dict!.Select(kvp => kvp.Value?.ToString() ?? string.Empty).ToArray();
                        // The values are joined with a comma to form the set key. For example,
                        // rows (5, "x") and (5, "x") both give "5,x", so the second row fails Add
                        // and is reported with its 1-based row number.
                        var currentkey = string.Join(",", dict.Select(kvp => kvp.Value));
                        var column = string.Join(",", dict.Select(kvp => kvp.Key));

                        // Если ключа нет в уникальных ключах (ключ не уникальный, т.е. существует в множестве первичных ключей таблицы), 
                        // то выбрасываем файл с ошибкой
                        if (!uniqueKeys.Add(currentkey))
                            this.CreateViolationRule(dataSet.Id, ViolationRuleTypes.NonUniqueKeyCombinationDataSet, column, j + 1, values);
                    }
                }

                // Рассмотрим колонки составных ключей. 
                // 1. Для каждой колонки составной ссылки соберем коллекцию, в которой будут храниться коллекции всех существующих
                // первичных ключей в таблице-источнике:
                for (var i = 0; i < newKeys.Count; i++)
                {
                    // newKey holds only primary-key columns. So every composite reference field
                    // must also be a primary-key field, or the indexer in the dictionary below
                    // throws KeyNotFoundException.
                    var newKey = newKeys[i];

                    // All composite fields are taken to point at the dataset named by the first
                    // one.
                    if (forenKeysCompositeLinks.Any())
                    {
                        // Получаем Id таблицы-источника для ссылок
                        var refenceDatasetId = forenKeysCompositeLinks.First().DatasetIdForCompositeForeignKey;
                        // Получаем данные этого набора
                        var refenceDatasetExistsData = dataSetsData.FirstOrDefault(ds => ds.Id == refenceDatasetId);
                        // A reference to a dataset absent from the definitions aborts the whole
                        // import instead of producing a row violation.
                        if (refenceDatasetExistsData is null)
                            throw new Exception(_localizer["ReferencedDataSetNotFound"]);

                        // Keyed by the Id of the referenced field, with the value read from this
                        // row's own key column.
                        var compositeForeignKeyValues = forenKeysCompositeLinks.ToDictionary(
                            field => field.FieldIdForCompositeForeignKey!.ToString()!,
                            field => newKey[field.Id.ToString()]
                        );
                        var referenceDatasetPrimaryKeysFromFilesExcel = dataSetsPrimaryKeyLists
                                .FirstOrDefault(ds => ds.Key == refenceDatasetExistsData.DataSetName).Value;
                        var referenceDatasetPrimaryKeysFromDb = dataSetsPrimaryKeyListsFromDb
                            .FirstOrDefault(ds => ds.Key == refenceDatasetExistsData.DataSetName).Value;
                        
                        // When the referenced dataset has no key columns from the files, one
                        // dataset-level violation is recorded. continue then moves to the next
                        // row, so this row's single references are not checked.
                        if (referenceDatasetPrimaryKeysFromFilesExcel is null)
                        {
                            //если это доп. таблица или референсного набора не найдено
                            CreateViolationRuleWithoutSetErrorsDataSet(dataSet.Id);
                            continue;
                        }

                        var allReferencePrimaryKeysInExcel = referenceDatasetPrimaryKeysFromFilesExcel.Values.ToList();
                        var allReferencePrimaryKeysInDb = referenceDatasetPrimaryKeysFromDb.Values.ToList();

                        // Each list is one referenced column, and index selects a row across all
                        // of them. The row's values, in dictionary order, are compared with
                        // compositeForeignKeyValues.Values using object equality. For example,
                        // columns [[1,2],["a","b"]] and the values (2,"b") match at index 1.
                        var refenceRowIndexInExcel = allReferencePrimaryKeysInExcel.Count > 0 && allReferencePrimaryKeysInExcel[0].Count > 0 &&
                                                     Enumerable.Range(0, allReferencePrimaryKeysInExcel[0].Count).Any(index =>
                                                         allReferencePrimaryKeysInExcel.Select(list => list[index]).SequenceEqual(compositeForeignKeyValues.Values));
                        var refenceRowIndexInDb = allReferencePrimaryKeysInDb.Count > 0 && allReferencePrimaryKeysInDb[0].Count > 0 &&
                                                  Enumerable.Range(0, allReferencePrimaryKeysInDb[0].Count).Any(index =>
                                                      allReferencePrimaryKeysInDb.Select(list => list[index]).SequenceEqual(compositeForeignKeyValues.Values));

                        // A composite reference passes if the tuple is found either in the
                        // imported files or in the database.
                        if (!refenceRowIndexInExcel && !refenceRowIndexInDb)
                        {
                            // The message arguments are the referenced dataset name and the
                            // offending values joined with ", ", and the reference is reported at
                            // its 1-based row number.
                            var violatedValueStr = string.Join(", ", compositeForeignKeyValues.Values.Select(v => v?.ToString()));
                            var Aliases = string.Join(", ", forenKeysCompositeLinks.Select(x => x.Alias).ToList());

                            this.CreateViolationRule(dataSet.Id, ViolationRuleTypes.DataSetCompositeForeignKeyViolation,
                                Aliases, i + 1, [refenceDatasetExistsData.DataSetName, violatedValueStr]);
                        }
                    }

                    // 2. Проверим одиночные ключи
                    var links = forenKeysSingleLinks.Where(x => newKey.ContainsKey(x.Id.ToString())).Select(x => new
                    {
                        x.Id,
                        x.ChildRelationships,
                        x.Alias,
                        Value = newKey[x.Id.ToString()]
                    }).ToList();
                    
                    // These links are the single references that are also primary-key fields,
                    // because only those Ids are present in newKey.
                    foreach (var link in links)
                    {
                        // Only the first child relationship and its first parent field are used.
                        var parentDatasetId =
                            link.ChildRelationships?.FirstOrDefault()?.ParentDataSetId;
                        if (parentDatasetId is null)
                            throw new Exception(_localizer["ReferencedDataSetNotFound"]);

                        var parentField =
                            link.ChildRelationships?.FirstOrDefault()?.ParentFields?.FirstOrDefault();
                        if (parentField is null)
                            throw new Exception(_localizer["ReferencedFieldSetNotFound"]);

                        var parentDataset = dataSetsData.FirstOrDefault(ds => ds.Id == parentDatasetId);
                        if (parentDataset is null)
                            throw new Exception(_localizer["ReferencedDataSetNotFound"]);

                        var allParentFieldValuesInNewFiles = new List<object>();
                        var allParentFieldValuesInDb = new List<object>();

                        var referenceDatasetPrimaryKeysFromFilesExcel = dataSetsPrimaryKeyLists
                            .FirstOrDefault(ds => ds.Key == parentDataset.DataSetName).Value;
                        // The file map is searched by the parent field's Alias. If that key is
                        // missing, the list becomes null and the file check below is skipped.
                        if (referenceDatasetPrimaryKeysFromFilesExcel != null)
                        {
                            referenceDatasetPrimaryKeysFromFilesExcel
                                .TryGetValue(parentField.Alias, out var columnFromNew);
                            allParentFieldValuesInNewFiles = columnFromNew;
                        }

                        var referenceDatasetPrimaryKeysFromDb = dataSetsPrimaryKeyListsFromDb
                            .FirstOrDefault(ds => ds.Key == parentDataset.DataSetName).Value;
                        if (referenceDatasetPrimaryKeysFromDb is not null)
                        {
                            referenceDatasetPrimaryKeysFromDb
                                .TryGetValue(parentField.Name, out var columnFromDb);
                            allParentFieldValuesInDb = columnFromDb;
                        }

                        var valueFoundInExcel = false;
                        var valueFoundInDb = false;

                        // Проверка существования значения в новых файлах
                        if (allParentFieldValuesInNewFiles is not null)
                        {
                            // The file lookup uses object equality, while the database lookup
                            // compares string forms. So a boxed 5 matches "5" only in the database
                            // check.
                            valueFoundInExcel = allParentFieldValuesInNewFiles.Contains(link.Value);
                        }

                        // Проверка существования значения в базе данных
                        if (allParentFieldValuesInDb is not null)
                        {
                            var linkValueStr = link.Value?.ToString();
                            valueFoundInDb = allParentFieldValuesInDb
                                .Any(v => (v?.ToString()) == linkValueStr);
                        }

                        // A null value is not skipped here, so an empty primary-key reference is
                        // reported unless null itself is found in a parent column.
                        if (!valueFoundInExcel && !valueFoundInDb)
                        {
                            this.CreateViolationRule(dataSet.Id, ViolationRuleTypes.DataSetPrimaryKeyViolation,
                                link.Alias, i + 1, [link.Value]);
                        }
                    }
                }

                // One dictionary per row over all single-reference Ids. A field whose alias is
                // missing from the row maps to null.
                List<Dictionary<string, object>?> childAdditionalKeys = rows.Select(row => singleForeignKeysIdsButNotPrimary.ToDictionary(id => $"{id}", id => row.TryGetValue(dataSet.Fields.FirstOrDefault(field => field.Id == id)?.Alias ?? "", out var value) ? value : null)).ToList();

                for (var i = 0; i < childAdditionalKeys.Count; i++)
                {
                    var newKey = childAdditionalKeys[i];

                    // newKeys and childAdditionalKeys are both built from rows in the same order,
                    // so index i gives the same row's primary-key values.
                    var pkValuesDict = newKeys.ElementAtOrDefault(i);
                    List<object> pkValuesList = [.. primaryKeyIds.Select(id => {
                        var key = id.ToString();
                        return (pkValuesDict != null && pkValuesDict.TryGetValue(key, out var val)) ? val : null;
                    })];
                    // The row is identified by its key values instead of its number. One key gives
                    // the raw value, and several keys give, for example, 7 and "A" as "7, A".
                    object lineValue = pkValuesList.Count == 1 ? pkValuesList[0] : string.Join(", ", pkValuesList.Select(v => v?.ToString()));

                    var links = forenKeysSingleLinksButNotPrimary.Select(x => new
                    {
                        x.Id,
                        x.ChildRelationships,
                        x.Alias,
                        Value = newKey![x.Id.ToString()]
                    }).ToList();

                    foreach (var link in links)
                    {
                        // Empty references are optional here and raise no violation.
                        if (link.Value is null or "") continue;

                        var parentDatasetId = link.ChildRelationships?.FirstOrDefault()?.ParentDataSetId;
                        if (parentDatasetId is null)
                            throw new Exception(_localizer["ReferencedDataSetNotFound"]);

                        var parentDataset = dataSetsData.FirstOrDefault(ds => ds.Id == parentDatasetId);
                        if (parentDataset is null)
                            throw new Exception(_localizer["ReferencedDataSetNotFound"]);

                        // Both lists start empty, so a parent with no entry in a map counts as not
                        // found. A failed TryGetValue replaces the list with null and skips that
                        // check.
                        List<object>? allParentFieldValuesInNewFiles = [];
                        List<object>? allParentFieldValuesInDb = [];

                        var referenceDatasetPkDataFiles = dataSetsPrimaryKeyLists
                            .FirstOrDefault(ds => ds.Key == parentDataset.DataSetName).Value;
                        if (referenceDatasetPkDataFiles is not null)
                        {
                            // The parent's first primary-key field is looked up instead of the
                            // relationship's parent field. The file map is read by its Alias and
                            // the database map by its Name.
                            var pkFieldFiles = parentDataset.Fields.FirstOrDefault(x => x.IsPrimaryKey);
                            if (pkFieldFiles is not null)
                            {
                                referenceDatasetPkDataFiles.TryGetValue(pkFieldFiles.Alias, out var columnFromNew);
                                allParentFieldValuesInNewFiles = columnFromNew;
                            }
                        }

                        var referenceDatasetPkDataDb = dataSetsPrimaryKeyListsFromDb
                            .FirstOrDefault(ds => ds.Key == parentDataset.DataSetName).Value;
                        if (referenceDatasetPkDataDb is not null)
                        {
                            var pkFieldDb = parentDataset.Fields.FirstOrDefault(x => x.IsPrimaryKey);
                            if (pkFieldDb is not null)
                            {
                                referenceDatasetPkDataDb.TryGetValue(pkFieldDb.Name, out var columnFromDb);
                                allParentFieldValuesInDb = columnFromDb;
                            }
                        }

                        var valueFoundInNew = false;
                        var valueFoundInDb = false;

                        if (allParentFieldValuesInNewFiles is not null)
                            valueFoundInNew = allParentFieldValuesInNewFiles.Contains(link.Value);

                        if (allParentFieldValuesInDb is not null)
                        {
                            var linkValueStr = link.Value?.ToString();
                            valueFoundInDb = allParentFieldValuesInDb.Any(v => (v?.ToString()) == linkValueStr);
                        }

                        // The indexer takes the parent dataset's current list of recorded
                        // violations, so what it holds depends on which datasets were validated
                        // earlier.
                        var hasOtherViolations = _rulesViolations[parentDatasetId.Value].Any(x => x.Type != ViolationRuleTypes.DataSetPrimaryKeyViolation);

                        // This is a self-reference within the same dataset, where a value found in
                        // either the files or the database is accepted.
                        var isDynamicAttribute = parentDatasetId == dataSet.Id;
                        if (isDynamicAttribute)
                        {
                            if (!valueFoundInNew && !valueFoundInDb)
                                CreateViolationRule(dataSet.Id, ViolationRuleTypes.DataSetPrimaryKeyViolation,
                                    link.Alias, lineValue, [link.Value]);
                        }
                        else if (!valueFoundInNew) 
                        {
                            // For another parent dataset, a value missing from the files is
                            // reported unless the database has it and the parent already has some
                            // other kind of violation. For example, if the value exists only in
                            // the database and the parent has no other violations, it is still
                            // reported.
                            if (!hasOtherViolations || !valueFoundInDb)
                                CreateViolationRule(dataSet.Id, ViolationRuleTypes.DataSetPrimaryKeyViolation,
                                    link.Alias, lineValue, [link.Value]);
                        }
                    }
                }
            }
        }
    }
}

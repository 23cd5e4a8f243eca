/*
 * Builds preview change rows for a data-set import from the import metric's key lists, the stored
 * rows and the parsed file rows, and merges validation rules into one rule per error type and
 * field. CalculateDataSetChangeRows appends to the caller's list. With no rows type it takes every
 * file row, plus every stored row unless existing rows are to be removed. With a rows type it
 * matches each key from importMetric against stored and file rows by their primary-key values.
 * Deletable rows also fetch dependencies and affected org-structure data through
 * _dataSetQueryFacade. GroupViolationRules stands apart and localizes grouped messages through
 * _localizer.
 */
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Application.Specifications.OHS.FileOhsTables;
using WelveLia.Domain.Common.Enums;
using System.Data;

namespace WelveLia.Services.DataSets.Import
{
    /// <summary>
    /// Сервис импорта таблицы
    /// </summary>
    public partial class DataSetImportService : IDataSetImportService
    {
        /// <summary>
        ///     Определение изменений в строках
        /// </summary>
        /// <param name="rowsType">Тип строк</param>
        /// <param name="needRemoveExistRows">Нужно ли удалить существующие строки</param>
        /// <param name="dataSetData">Данные набора</param>
        /// <param name="importMetric">Метрика импорта</param>
        /// <param name="excelDataSet">ExcelData</param>
        /// <param name="dataSetChangeRows">DataSetChangeRow</param>
        /// <param name="dataSetType">Тип набора данных</param>
        /// <param name="token">Токен отмены операции</param>
        /// <returns></returns>
        async private Task<List<DataSetChangeRow>> CalculateDataSetChangeRows(
       RowsType? rowsType,
       bool needRemoveExistRows,
       DataSetDataResponseDto dataSetData,
       DataSetImportMetric importMetric,
       FileTableSpecification excelDataSet,
       List<DataSetChangeRow> dataSetChangeRows,
       DataSetType dataSetType,
       CancellationToken token)
        {
            // Получаем данные о всех PK полях
            var pkField = dataSetData.Fields.FirstOrDefault(x => x.IsPrimaryKey);
            // The no-type path reads pkField.Name, so it needs at least one primary-key field.
            // pkFields serves the composite-key matching for delete, update and add.
            var pkFields = dataSetData.Fields.Where(x => x.IsPrimaryKey).ToList();

            // Without a rows type, the result is a full picture of the table: stored rows are kept
            // alongside the file rows, and the final sort and deduplication decide which copy of a
            // row survives.
            if (!rowsType.HasValue)
            {
                // Добавляем строки у которых ключей изначально нет в Excel
                if (!needRemoveExistRows)
                {
                    // Добавляем все имеющиеся строки таблицы для сохранения их связей при вставке
                    foreach (var dbRow in dataSetData.Data)
                    {
                        // Stored rows are unchanged here, so Value and OldValue both hold the
                        // stored value; only the column named after the first primary-key field is
                        // flagged as key.
                        var changeValues = new List<DataSetValueChange>();

                        foreach (var (fieldName, dbValue) in dbRow)
                        {
                            var changeValue = new DataSetValueChange
                            {
                                ColumnName = fieldName,
                                Value = dbValue,
                                OldValue = dbValue,
                                IsPrimaryKey = pkField.Name == fieldName,
                            };

                            changeValues.Add(changeValue);
                        }

                        var dataSetChangeRow = new DataSetChangeRow
                        {
                            Values = changeValues,
                            IsDbRow = true
                        };

                        dataSetChangeRows.Add(dataSetChangeRow);
                    }
                }

                // Every file column alias must exist among the data set's fields, because the name
                // lookup uses First and throws InvalidOperationException for an unknown alias. The
                // Insertable branch skips such columns instead.
                foreach (var excelRow in excelDataSet.Rows)
                {
                    var changeValues = new List<DataSetValueChange>();

                    foreach (var (columnAlias, value) in excelRow.Columns)
                    {
                        // Получаем имя поля по его псевдониму
                        var name = dataSetData.Fields.First(x => x.Alias == columnAlias).Name;

                        // A null cell becomes "" in both Value and OldValue, so a file row shows
                        // no difference against itself.
                        var changeValue = new DataSetValueChange
                        {
                            ColumnName = name,
                            Value = value?.ToString() ?? "",
                            OldValue = value?.ToString() ?? "",
                            IsPrimaryKey = pkField.Name == name,
                        };

                        changeValues.Add(changeValue);
                    }

                    // IsDbRow false marks a file row. The final OrderBy places these before stored
                    // rows.
                    var dataSetChangeRow = new DataSetChangeRow
                    {
                        Values = changeValues,
                        IsDbRow = false
                    };
                    dataSetChangeRows.Add(dataSetChangeRow);
                }
            }
            else
            {
                switch (rowsType)
                {
                    case RowsType.Deletable:
                        // An empty key list adds nothing for deletion, whatever
                        // needRemoveExistRows is.
                        if (importMetric.RowsKeysToDelete.Count == 0)
                        {
                            break;
                        }

                        // Delete change rows are produced only when existing rows are to be
                        // removed. Otherwise this case falls through to break and adds nothing.
                        if (needRemoveExistRows)
                        {
                            // При удалении строк связи не задействованы, поэтому их там не будет
                            foreach (var rowToDelete in importMetric.RowsKeysToDelete)
                            {
                                // Получаем строку из БД
                                var dbRowToDelete = dataSetData.Data.FirstOrDefault(x =>
                                {
                                    // Key fields missing from the stored row are dropped rather
                                    // than compared as null. A row lacking one of two key fields
                                    // yields a one-value sequence and cannot match a two-value
                                    // key.
                                    var pkValuesInRow = pkFields
                                        .Select(pk => x.TryGetValue(pk.Name, out var valueJson) ? valueJson : null)
                                        .Where(v => v != null);

                                    // A stored row matches only when its non-null key values equal
                                    // the key, field by field in the key fields' order. For example,
                                    // key ["5","A"] matches a row whose key fields hold "5" and "A",
                                    // not one whose key fields hold "A" and "5".
                                    return pkValuesInRow.SequenceEqual(rowToDelete);
                                }) ?? [];

                                // If no stored row matched, the empty fallback row gives a change
                                // row with no values but still with dependencies looked up for the
                                // key.
                                var dataSetChangeValues = new List<DataSetValueChange>();

                                // The first key value serves as the record id for the dependency
                                // and org-structure queries. With a composite key, only its first
                                // part is passed, and an empty key makes First throw.
                                var recordId = rowToDelete.First();

                                //Зависимости строку
                                var rowDependencies = dataSetData.IsAdditionalTable
                                    ? Array.Empty<DataSetRecordDependencyDto>()
                                    : await _dataSetQueryFacade.GetRecordDependenciesAsync(dataSetData.Id, recordId, dataSetType, token);

                                //Затронутые разделы строки
                                var relatedOrgStructData = dataSetData.IsAdditionalTable
                                    ? Array.Empty<DataSetRelatedOrgStructDto>()
                                    : await _dataSetQueryFacade.GetRelatedOrgStructDataAsync(dataSetData.Id, recordId, dataSetType, token);

                                // Every stored field is copied with Value equal to OldValue; the
                                // delete itself is carried by the rows type, not by a value
                                // difference.
                                foreach (var (fieldName, dbValueJson) in dbRowToDelete)
                                {
                                    var changeValue = new DataSetValueChange
                                    {
                                        ColumnName = fieldName,
                                        Value = dbValueJson,
                                        OldValue = dbValueJson,
                                    };

                                    dataSetChangeValues.Add(changeValue);
                                }

                                // IsDbRow keeps its default here, so the final sort orders delete
                                // rows by that default.
                                var changeRow = new DataSetChangeRow
                                {
                                    Dependencies = rowDependencies,
                                    RelatedOrgStructData = relatedOrgStructData,
                                    Values = dataSetChangeValues,
                                };

                                dataSetChangeRows.Add(changeRow);
                            }
                        }
                        break;
                    case RowsType.Updatable:
                        if (importMetric.RowsKeysToUpdate.Count == 0)
                        {
                            break;
                        }

                        // Each key yields one change row built from the stored row's fields, with
                        // the new values taken from the matching file row.
                        foreach (var rowToUpdate in importMetric.RowsKeysToUpdate)
                        {
                            // Получаем строку из БД
                            var dbRowToUpdate = dataSetData.Data.FirstOrDefault(x =>
                            {
                                // Same key match as for delete and add, field by field in the key
                                // fields' order.
                                var pkValuesInRow = pkFields
                                    .Select(pk => x.TryGetValue(pk.Name, out var valueJson) ? valueJson : null)
                                    .Where(v => v != null);

                                return pkValuesInRow.SequenceEqual(rowToUpdate);
                            }) ?? [];

                            // Получаем строку из Excel
                            var excelRow = excelDataSet.Rows.FirstOrDefault(x =>
                            {
                                // File cells are compared as strings via ToString, read through
                                // each key field's alias, while stored values are read by field
                                // name.
                                var pkValuesInRow = pkFields
                                    .Select(pk => x.Columns.TryGetValue(pk.Alias, out var value)
                                        ? value?.ToString()
                                        : null)
                                    .Where(v => v != null);

                                return pkValuesInRow.SequenceEqual(rowToUpdate);
                            }) ?? new ExcelRowDataSpecification();

                            // If no file row matched, the empty ExcelRowDataSpecification makes
                            // every new value "", so each field appears cleared.
                            var dataSetChangeValues = new List<DataSetValueChange>();

                            // Добавляем изменения для всех полей, которые есть в Excel
                            foreach (var (fieldName, dbValueJson) in dbRowToUpdate)
                            {
                                // Every stored field name must be among the data set's fields,
                                // because First throws for a missing one.
                                var field = dataSetData.Fields.First(x => x.Name == fieldName);

                                // A column absent from the file row yields the default pair, whose
                                // null Value becomes "" below. For example, a stored "Note" field
                                // with no "Note" column gives Value "" and OldValue set to the
                                // stored text.
                                var fieldValue = excelRow.Columns.FirstOrDefault(x => x.Key == field.Alias);

                                var changeValue = new DataSetValueChange
                                {
                                    ColumnName = fieldName,
                                    Value = fieldValue.Value?.ToString() ?? "",
                                    OldValue = dbValueJson,
                                };

                                // Boolean fields are normalized so that file spellings compare
                                // with stored ones. For example, "1", "TRUE" or "истина" become
                                // "True", and "0" or "ложь" become "False". Any other text,
                                // including "", is kept as read. dbValue holds the file cell here,
                                // not the stored value.
                                if (field.DataType == "boolean")
                                {
                                    string dbValue = fieldValue.Value?.ToString();

                                    if (dbValue?.ToLower() == "true" || dbValue == "1" || dbValue?.ToLower() == "истина")
                                    {
                                        changeValue.Value = "True";
                                    }

                                    if (dbValue?.ToLower() == "false" || dbValue == "0" || dbValue?.ToLower() == "ложь")
                                    {
                                        changeValue.Value = "False";
                                    }
                                }

                                dataSetChangeValues.Add(changeValue);
                            }

                            // Update rows carry no dependencies and no IsDbRow flag.
                            var changeRow = new DataSetChangeRow
                            {
                                Values = dataSetChangeValues
                            };

                            dataSetChangeRows.Add(changeRow);
                        }
                        break;
                    case RowsType.Insertable:
                        // An empty key list adds nothing for insertion.
                        if (importMetric.RowsKeysToAdd.Count == 0)
                        {
                            break;
                        }

                        // У строк из Excel ещё нет связей, поэтому из в транзакции мы добавим их будет задействована хранимая процедура.
                        // Сейчас мы просто добавляем строки в массив, чтобы с ними можно было дальше работать в повестве в превью данных
                        foreach (var rowToDelete in importMetric.RowsKeysToAdd)
                        {
                            // Same key match as for deletion, field by field in the key
                            // fields' order, on the file row's key columns.
                            var excelRow = excelDataSet.Rows.FirstOrDefault(x =>
                            {
                                // The key is matched only against file rows, since rows to add do
                                // not exist in storage yet. An unmatched key yields an empty file
                                // row and thus a change row with no values.
                                var pkValuesInRow = pkFields
                                    .Select(pk => x.Columns.TryGetValue(pk.Alias, out var value)
                                        ? value?.ToString()
                                        : null)
                                    .Where(v => v != null);

                                return pkValuesInRow.SequenceEqual(rowToDelete);
                            }) ?? new ExcelRowDataSpecification();


                            var changeValues = new List<DataSetValueChange>();
                            // New rows have nothing stored, so Value and OldValue both hold the
                            // file value.
                            foreach (var (fieldAlias, fieldValue) in excelRow.Columns)
                            {
                                var name = dataSetData.Fields.FirstOrDefault(x => x.Alias == fieldAlias)?.Name;

                                // Columns whose alias matches no field are skipped rather than
                                // raising an error.
                                if (name != null)
                                {
                                    var changeValue = new DataSetValueChange
                                    {
                                        ColumnName = name,
                                        Value = fieldValue?.ToString() ?? "",
                                        OldValue = fieldValue?.ToString() ?? "",
                                    };

                                    changeValues.Add(changeValue);
                                }
                            }

                            var dataSetChangeRow = new DataSetChangeRow
                            {
                                Values = changeValues,
                            };

                            dataSetChangeRows.Add(dataSetChangeRow);
                        }
                        break;
                }
            }

            // The caller's list has been appended to in place, and a new list is returned. OrderBy
            // is stable and puts IsDbRow false before true, so file rows come before stored ones.
            // Distinct yields the first of each group the comparer deems equal, so a file row
            // outlasts an equal stored row.
            return dataSetChangeRows
                .OrderBy(r => r.IsDbRow)
                .Distinct(new DataSetChangeRowComparer())
                .ToList();
        }

        /// <summary>
        /// Группировка правил валидации по типу ошибки и полю
        /// </summary>
        /// <param name="violations">Список правил валидации</param>
        /// <returns>Сгруппированный список правил валидации</returns>
        private List<ViolationRule> GroupViolationRules(List<ViolationRule> violations)
        {
            // An empty input is returned as the same list instance rather than a new one.
            if (violations.Count == 0)
                return violations;

            // Группируем правила по типу и полю
            var grouped = violations
                .GroupBy(v => new { v.Type, v.FieldAlias })
                .Select(group =>
                {
                    var first = group.First();
                    // Row ids are collected as distinct strings, and rules without a row id are
                    // ignored. For example, ids 3, 3, 7 give ["3","7"], and 5, 5 give ["5"].
                    var rowIds = group.Where(v => v.RowId != null).Select(v => v.RowId?.ToString()).Distinct().ToList();

                    // Если rowIds пустой, то записываем null
                    // Если rowIds содержит один элемент - передаем его напрямую
                    // Если rowIds содержит несколько элементов - передаем массив
                    object rowIdValue = null;
                    if (rowIds.Any())
                    {
                        // RowId varies in shape: null for none, a single string for one id (for
                        // example "5"), and a string array for several (for example ["3","7"]).
                        rowIdValue = rowIds.Count == 1 ? rowIds.First() : rowIds.ToArray();
                    }

                    // Определяем сообщение на основе типа ошибки
                    string message;
                    object[] mergedValues;

                    // Only types in GroupableViolationTypes get a merged, localized message. Other
                    // types keep the first rule's text, which drops the messages of the group's
                    // other rules.
                    if (first.Type.HasValue && GroupableViolationTypes.Contains(first.Type.Value))
                    {
                        if (first.Type == ViolationRuleTypes.OrganizationalStructureElementNotFoundInFullTextFormat)
                        {
                            // For this type each rule's values stay as a separate array. Values
                            // that are not object[], are null, or are empty are left out, so
                            // mergedValues becomes an array of arrays.
                            var values = group.Select(v => v.MessageValues as object[])
                                          .Where(arr => arr != null && arr.Length > 0)
                                          .ToArray();


                            mergedValues = values;

                            if (values.Length == 0)
                            {
                                message = _localizer[first.Type.ToString() ?? string.Empty];

                            }
                            else
                            {
                                // Each rule's values are joined with ", " and quoted as one item.
                                // For example, values ["A","B"] and ["C"] give "<localized>: 'A,
                                // B', 'C'".
                                var allValuesString = string.Join(", ", values.Select(arr =>
                                {
                                    var inner = string.Join(", ", arr.Select(v =>
                                    {
                                        var str = v?.ToString() ?? "";

                                        return str;
                                    }));
                                    return "'" + inner + "'";
                                }));

                                message = _localizer[first.Type.ToString() ?? string.Empty] + ": " + allValuesString;
                            }
                        }
                        else
                        {
                            // Для групповых типов ошибок объединяем уникальные MessageValues из всех правил в группе
                            var uniqueValues = group.SelectMany(v => (object[])v.MessageValues).Distinct().ToArray();
                            // Values from all rules in the group are flattened and deduplicated.
                            // For example, ["X"] and ["X","Y"] give ["X","Y"] and the message
                            // "<localized>: 'X', 'Y'".
                            mergedValues = uniqueValues;
                            
                            if (uniqueValues.Length == 0)
                            {
                                // With no values, only the localized text for the type name is
                                // used.
                                message = _localizer[first.Type.ToString() ?? string.Empty];
                            }
                            else
                            {
                                var allValuesString = string.Join(", ", uniqueValues.Select(v => $"'{v}'"));
                                message = _localizer[first.Type.ToString() ?? string.Empty] + ": " + allValuesString;
                            }
                        }
                    }
                    else
                    {
                        // Для остальных типов ошибок используем сообщение и значения из первого правила
                        message = first.Message;

                        // The first rule's values are kept as they are, without merging or
                        // casting.
                        mergedValues = first.MessageValues;
                    }

                    // FieldAlias, Type and ErrorType come from the first rule, which is valid
                    // because the group key already fixes Type and FieldAlias. Groups keep the
                    // order in which their first rule appeared.
                    return new ViolationRule
                    {
                        FieldAlias = first.FieldAlias,
                        RowId = rowIdValue,
                        Message = message,
                        MessageValues = mergedValues,
                        Type = first.Type,
                        ErrorType = first.ErrorType
                    };
                })
                .ToList();

            return grouped;
        }
    }
}

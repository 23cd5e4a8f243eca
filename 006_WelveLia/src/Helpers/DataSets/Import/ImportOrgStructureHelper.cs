/*
 * Compares spreadsheet rows, which are dictionaries keyed by column alias, with the rows already
 * stored for a data set, and works out which keys to delete and which rows to add or update. It
 * also checks that the spreadsheet headers cover the stored fields, and it collects the stored
 * primary key values per data set. Keys and cell values are compared as text through ToString
 * rather than as typed values. The methods are stateless static helpers, so they can be called in
 * any order. GetRowsToUpdate takes an already computed list of rows to add as input.
 */
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveLia.Helpers.DataSets.Import
{
    public static class ImportOrgStructureHelper
    {

        /// <summary>
        /// Returns each stored key that has no exact match among the new keys, keeping the stored
        /// order. If newKeys is empty, every stored key is returned.
        /// </summary>
        public static List<Dictionary<string, string>> GetKeysToDelete(List<Dictionary<string, string>> existingKeys, List<Dictionary<string, object>> newKeys)
        {
            return existingKeys
                .Where(existingKey =>
                    !newKeys.Any(newKey => AreDictionariesEqual(existingKey, newKey))
                )
                .ToList();
        }

        /// <summary>
        /// Two keys are equal only if they have the same number of entries and every entry of dict1
        /// appears in dict2 with the same text. A null new value becomes null here, so it matches
        /// only a null stored value.
        /// </summary>
        private static bool AreDictionariesEqual(Dictionary<string, string> dict1, Dictionary<string, object> dict2)
        {
            if (dict1.Count != dict2.Count)
                return false;

            foreach (var key in dict1.Keys)
            {
                if (!dict2.TryGetValue(key, out var value2))
                    return false;

                // Values are compared as text, so a non-string new value matches its string form.
                if (dict1[key] != value2?.ToString())
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The first list holds the whole spreadsheet rows, and the second holds the same rows with
        /// the foreign key columns removed. Both lists are in the same order, so index i in one
        /// matches index i in the other.
        /// </summary>
        public static (List<Dictionary<string, object>>, List<Dictionary<string, object>>) GetRowsToAdd(
            HashSet<string> existingIds,
            HashSet<string> newIds,
            string primaryKeyAlias,
            Dictionary<string, object>[] excelData,
            params string[] foreignKeysAlias)
        {
            // Calculate IDs that are new and not in the existing set.
            var idsToAdd = newIds.Except(existingIds).ToList();

            // Filter the Excel rows whose key value is among the new IDs.
            var rowsimportToAdd = excelData.Where(row =>
                idsToAdd.Contains(row.TryGetValue(primaryKeyAlias, out var value) ? value?.ToString() : "")).ToList();

            // Remove foreign keys from each row to obtain PK rows.
            var rowsPkToAdd = rowsimportToAdd.Select(row => RemoveForeignKeys(row, foreignKeysAlias)).ToList();

            return (rowsimportToAdd, rowsPkToAdd);
        }

        /// <summary>
        /// Returns each new key that no stored key matches. If existingIds is empty, all new keys
        /// are returned.
        /// </summary>
        public static List<Dictionary<string, object>> GetCompositePkRowsToAdd(List<Dictionary<string, string>> existingIds, List<Dictionary<string, object>> newKeys)
        {
            var rowsToAdd = newKeys.Where(newKey =>
                !existingIds.Any(existingKey => CompositeKeyEquals(existingKey, newKey))
            ).ToList();

            return rowsToAdd;
        }

        /// <summary>
        /// Unlike AreDictionariesEqual, this is a subset check. Extra entries in newKey are
        /// ignored, so a stored key {A:"1"} matches a new key {A:1, B:2}. A stored key with no
        /// entries matches every new key, because All is true on an empty sequence.
        /// </summary>
        private static bool CompositeKeyEquals(Dictionary<string, string> existingKey, Dictionary<string, object> newKey)
        {
            return existingKey.All(pair =>
                newKey.ContainsKey(pair.Key) && newKey[pair.Key].ToString() == pair.Value
            );
        }

        /// <summary>
        /// The full-row result starts with every row from rowsToAdd that carries any foreign key
        /// column, but those rows are not put in the PK result. After that, each id present both in
        /// the store and in the spreadsheet is checked column by column, and the row is added to
        /// both lists if any column differs.
        /// </summary>
        public static (List<Dictionary<string, object>> rowsFullToUpdate, List<Dictionary<string, object>> rowsPkToUpdate) GetRowsToUpdate(
            HashSet<string> existingIds, HashSet<string> newIds,List<Dictionary<string, object>> rowsToAdd, 
            Dictionary<string, object>[] excelData, DataSetDataResponseDto existingData, string primaryKeyName, string primaryKeyAlias, string[] foreignKeysAlias)
        {
            var existingIdsList = existingIds.Intersect(newIds.Select(x => x.ToString())).ToList();
            var rowsFullToUpdate = new List<Dictionary<string, object>>();
            var rowsPkToUpdate = new List<Dictionary<string, object>>();
            var rowsWithForeignKeys = rowsToAdd.Where(row => row.Any(r => foreignKeysAlias.Contains(r.Key))).ToList();
            var dataSetFields = existingData.Fields;
            rowsFullToUpdate.AddRange(rowsWithForeignKeys);

            foreach (var id in existingIdsList)
            {
                // Rebuilds the stored row under field aliases instead of field names, so its keys
                // line up with the spreadsheet's alias keys.
                var rowImportMap = existingData.Data.First(x => x[primaryKeyName] == id).ToDictionary(x => dataSetFields.FirstOrDefault(f => f.Name == x.Key).Alias, x => x.Value);

                // A row with no primary key column is treated as having the id "", so it is never
                // found here unless "" is an existing id.
                var row = excelData.First(x => (x.TryGetValue(primaryKeyAlias, out var pk) ? pk?.ToString() : "") == id);
                // The reordered copy is what gets added to the results, so callers receive foreign
                // key columns first. Whether a row is added does not depend on this order, because
                // any differing column adds it.
                var rowSafe = row
                .OrderByDescending(kvp => foreignKeysAlias.Contains(kvp.Key)) // Foreign key columns first
                .ThenBy(kvp => kvp.Key) // Optional: uniform order for the rest
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                foreach (var kvp in rowSafe)
                {
                    // Only columns present in the spreadsheet row are compared. Stored fields that
                    // are missing from the import never cause an update.
                    var storedValue = rowImportMap[kvp.Key];
                    var importedValue = kvp.Value != null ? kvp.Value.ToString() : "";
                    var dataSetField = dataSetFields.FirstOrDefault(x => x.Alias == kvp.Key);
                    // Decimal columns are normalised on both sides so that, for example, stored
                    // "12.50" and imported "12.5" both become "12.5" and do not count as a change.
                    if(dataSetField != null && dataSetField.DataType == "decimal")
                    {
                        storedValue = NormalizeDecimal(storedValue);
                        importedValue = NormalizeDecimal(importedValue);
                    }
                    // The break adds each row at most once, at its first differing column.
                    if ((storedValue ?? "") != importedValue)
                    {
                        rowsFullToUpdate.Add(rowSafe);
                        rowsPkToUpdate.Add(rowSafe);
                        break;
                    }
                        
                }
                    
            }

            return (rowsFullToUpdate, rowsPkToUpdate);
        }

        /// <summary>
        /// Works on text only. It does not parse the number, and it does not convert a comma
        /// separator to a dot or a dot to a comma, so "1,5" and "1.5" stay different.
        /// </summary>
        private static string NormalizeDecimal(string v)
        {
            v = v?.Trim() ?? "";
            if (v.Length == 0) return v;

            // Usuń końcówki „,00” lub „.00”
            if (v.EndsWith(",00", StringComparison.Ordinal)) return v.Substring(0, v.Length - 3);
            // "7,00" becomes "7" and "7.00" becomes "7". Only an exact two-zero ending is removed,
            // so "7.000" is handled by the next check instead.
            if (v.EndsWith(".00", StringComparison.Ordinal)) return v.Substring(0, v.Length - 3);

            // Usuń końcowe „0” po jednej cyfrze dziesiętnej (np. „1,50” -> „1,5”)
            // Sprawdzamy, czy ostatni znak to „0”, poprzedzony cyfrą i separatorem.
            if (v.Length >= 3)
            {
                char last = v[v.Length - 1];
                char digit = v[v.Length - 2];
                char sep = v[v.Length - 3];

                // "3.10" becomes "3.1". "1.500" is unchanged, because the character three from the
                // end is '5', not a separator. "100" is unchanged for the same reason.
                if (last == '0' && char.IsDigit(digit) && (sep == ',' || sep == '.'))
                {
                    // wycinamy końcowe „0”
                    return v.Substring(0, v.Length - 1);
                }
            }

            return v;
        }

        /// <summary>
        /// Builds a new dictionary instead of editing the input, so the caller's full rows keep
        /// their foreign key columns.
        /// </summary>
        private static Dictionary<string, object> RemoveForeignKeys(Dictionary<string, object> rows, params string[] foreignKeysAlias)
        {
            var filteredRows = new Dictionary<string, object>();

            foreach (var kvp in rows)
            {
                if(!foreignKeysAlias.Contains(kvp.Key))
                {
                    filteredRows.Add(kvp.Key, kvp.Value);
                }
            }

            return filteredRows;
        }

        /// <summary>
        /// Collects the headers from all rows, so a column that appears in any row counts as
        /// present. Each header is turned into "&lt;dataSetName&gt;.&lt;sanitized header&gt;" to
        /// match the stored field Name. An empty spreadsheet passes, and so does an empty field
        /// list.
        /// </summary>
        public static bool CheckEveryDbColumnExistInExcel(Dictionary<string, object>[] excelData, List<DataSetFieldDto> existingFields, string sanitizeDataSetName)
        {
            if (excelData.Length <= 0)
                return true;

            var rowKeys = new HashSet<string>();

            foreach (var row in excelData)
            {
                foreach (var key in row.Keys)
                {
                    var sanitizedHeaderKey = sanitizeDataSetName + "." + key.SanitizeName();
                    rowKeys.Add(sanitizedHeaderKey);
                }
            }

            var columnNames = existingFields.Select(x => x.Name).ToArray();

            foreach (var column in columnNames)
            {
                var generateAlways = rowKeys.Contains(column);
                if (generateAlways == false)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Same union of headers as above, but matched raw against the Alias of each primary key
        /// field, with no sanitizing or prefix.
        /// </summary>
        public static bool CheckPkDbColumnExistInExcel(Dictionary<string, object>[] excelData, List<DataSetFieldDto> existingFields)
        {
            if (excelData.Length <= 0)
                return true;

            var rowKeys = new HashSet<string>();

            foreach (var row in excelData)
            {
                foreach (var key in row.Keys)
                {
                    rowKeys.Add(key);
                }
            }

            var columnNames = existingFields.Where(x => x.IsPrimaryKey).Select(x => x.Alias).ToArray();

            foreach (var column in columnNames)
            {
                var generateAlways = rowKeys.Contains(column);
                if (generateAlways == false)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Like the primary key check, but it requires the alias of every field marked IsRequired.
        /// </summary>
        public static bool CheckRequiredDbColumnExistInExcel(Dictionary<string, object>[] excelData, List<DataSetFieldDto> existingFields)
        {
            if (excelData.Length <= 0)
                return true;

            var rowKeys = new HashSet<string>();

            foreach (var row in excelData)
            {
                foreach (var key in row.Keys)
                {
                    rowKeys.Add(key);
                }
            }

            var columnNames = existingFields.Where(x => x.IsRequired).Select(x => x.Alias).ToArray();

            foreach (var column in columnNames)
            {
                var generateAlways = rowKeys.Contains(column);
                if (generateAlways == false)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Result maps a data set name to each primary key field name, and each of those to that
        /// field's values in row order. Duplicate values are kept. A later entry with the same data
        /// set name replaces the earlier one.
        /// </summary>
        public static Dictionary<string, Dictionary<string, List<object>>> GetDataSetsPrimaryKeysListsFromDb(List<DataSetDataResponseDto> dataSetsData)
        {
            var dataSetsPrimaryKeysListsFromDb = new Dictionary<string, Dictionary<string, List<object>>>(); //dataSetsName->dataSetPkName-> List

            foreach (var dataSetData in dataSetsData)
            {
                var fieldsMap = dataSetData.Fields.ToDictionary(f => f.Name);
                dataSetsPrimaryKeysListsFromDb[dataSetData.DataSetName] = new Dictionary<string, List<object>>();
                foreach (var row in dataSetData.Data)
                {
                    foreach(var (key, value) in row)
                    {
                        // Row keys that are not defined fields, and fields that are not primary
                        // keys, are skipped. A data set with no rows still gets an empty inner
                        // dictionary.
                        if (fieldsMap.TryGetValue(key, out var fieldDef) && fieldDef.IsPrimaryKey)
                        {
                            // create the list on first encounter
                            if (!dataSetsPrimaryKeysListsFromDb[dataSetData.DataSetName].ContainsKey(key))
                                dataSetsPrimaryKeysListsFromDb[dataSetData.DataSetName][key] = new List<object>();

                            var pkList = dataSetsPrimaryKeysListsFromDb[dataSetData.DataSetName][key];
                            pkList.Add(value);
                        }
                    }
                }
            }
            return dataSetsPrimaryKeysListsFromDb;

        }

    }
}

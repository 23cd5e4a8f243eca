/*
 * Converts each imported cell value to the data type of its target data-set field and records rule
 * violations instead of letting conversion errors escape. ConvertValueToExpectedType first sorts
 * out empty values with IsNullOrEmpty, then picks a branch by the field's data type and calls
 * ConvertToInt32, ConvertToDecimal or ConvertToBoolean, which treat JsonElement input separately
 * from other objects. Every problem becomes a ViolationRule in the shared _rulesViolations list
 * for the data set, and that data set's id is added to _errorsDataSetsIds;
 * GetViolationRuleErrorType decides whether a rule counts as a warning or an error.
 * ExcludeUnusedExcelColumn strips row keys that match no field alias, and IsJson checks icon
 * values.
 */
using System.Text.Json;
using WelveLia.Shared.Extensions;
using ExcelDataReader;
using WelveLia.Application.Interfaces.OrgStructure;
using Microsoft.Extensions.Localization;
using WelveLia.Application.DTOs.DataSets;
using System.Dynamic;
using System.Globalization;
using System.Text.Json.Serialization;
using WelveLia.Infrastructure.Persistence.Builders;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using Npgsql;

namespace WelveLia.Services.DataSets.Import
{
    /// <summary>
    /// Сервис для импорта наборов данных из Excel-файлов.
    /// Обрабатывает загрузку данных, валидацию и сохранение в базу данных.
    /// </summary>
    public partial class DataSetImportService : IDataSetImportService
    {
        /// <summary>
        /// Конвертация входного значения к ожидаемому типу
        /// </summary>
        /// <param name="value">Входное значение</param>
        /// <param name="field">Настройка выходного поля</param>
        /// <param name="dataSetId">Идентификатор набора данных</param>
        /// <exception cref="Exception">При невозможности конвертации</exception>
        /// <returns>Конвертированное значение</returns>
        private object? ConvertValueToExpectedType(object? value, DataSetFieldDto field, Guid dataSetId, object rowId, int rowIndex)
        {
            var type = field.DataType;
            // The localized type name is used only as the message argument for type violations.
            var mappedType = _dataTypeMapper.MapToLocalizeType(type.ToUpper());

            // Empty means null, a whitespace string, or a JsonElement that is null or a whitespace
            // string.
            if (IsNullOrEmpty(value))
            {
                // The primary-key violation stores rowIndex as its row reference, while the other
                // violations in this method store rowId.
                if (field.IsPrimaryKey)
                    CreateViolationRule(dataSetId, ViolationRuleTypes.PrimaryKeyNotSet, field.Alias, rowIndex, field.Alias);
                
                // Primary keys are excluded here, so an empty required key field yields only the
                // PrimaryKeyNotSet violation, not two.
                if (field?.IsRequired == true && field.IsPrimaryKey != true)
                    CreateViolationRule(dataSetId, ViolationRuleTypes.RequiredKeyNotSetField, field.Alias, rowId, field.Alias);

                // Empty values never reach the type switch, so they never produce a type
                // violation.
                return null;
            }

            // Для boolean дополнительно валидируем строковые значения
            if (type == "boolean")
            {
                // This check only records a violation and does not stop conversion, so the switch
                // below still runs for the same value.
                var strValue = value.ToString()?.ToLowerInvariant();
                if (strValue != "true" && strValue != "false" && 
                    strValue != "1" && strValue != "0" &&
                    strValue != "истина" && strValue != "ложь")
                {
                    CreateViolationRule(dataSetId, ViolationRuleTypes.InvalidFieldValueDataType, field.Alias, rowId, mappedType);
                }
            }

            // Any exception thrown inside the switch, including the explicit throws and format or
            // overflow errors from the converters, is replaced by one InvalidFieldValueDataType
            // violation, and its message text is discarded.
            try
            {
                // Text returns a JSON string without quotes and any other value as its text. Int
                // and decimal reject true/false first, because Convert.ToInt32(true) would give 1.
                // A list value must appear in AllowedValues, compared as a string. A link passes
                // through unchanged. An icon must be a JSON object or array.
                return type.ToLower() switch
                {
                    "varchar(1000)" or "text" => value is JsonElement j
                        ? (j.ValueKind == JsonValueKind.String ? j.GetString() : j.ToString())
                        : value.ToString(),
                    "int" or "integer" when value is bool || value is string s && (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("false", StringComparison.OrdinalIgnoreCase)) =>
                        throw new Exception(_localizer["UnsupportedFieldDataType", type, field.Alias]),
                    "int" or "integer" => ConvertToInt32(value),
                    "decimal" when value is bool || value is string s && (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("false", StringComparison.OrdinalIgnoreCase)) =>
                        throw new Exception(_localizer["UnsupportedFieldDataType", type, field.Alias]),
                    "decimal" => ConvertToDecimal(value),
                    "boolean" => ConvertToBoolean(value),
                    "list" when field.AllowedValues == null || !field.AllowedValues.Contains(value is JsonElement j && j.ValueKind == JsonValueKind.String ? j.GetString() : value.ToString()) =>
                        throw new Exception(_localizer["UnsupportedFieldDataType", type, field.Alias]),
                    "list" => value is JsonElement j && j.ValueKind == JsonValueKind.String
                        ? j.GetString()
                        : value.ToString(),
                    "link" => value is JsonElement j && j.ValueKind == JsonValueKind.String
                        ? j.GetString()
                        : value.ToString(),
                    "icon" => (value is JsonElement j && j.ValueKind == JsonValueKind.String ? j.GetString() : value.ToString()) is { } jsonStr && IsJson(jsonStr)
                        ? (value is JsonElement k && k.ValueKind == JsonValueKind.String ? k.GetString() : value.ToString())
                        : throw new Exception(_localizer["UnsupportedFieldDataType", type, field.Alias]),
                    _ => throw new Exception(_localizer["UnsupportedFieldDataType", type, field.Alias])
                };
            }
            catch (Exception)
            {
                // After recording the violation, execution falls through to the null return, so
                // the caller gets null both for empty and for invalid values.
                CreateViolationRule(dataSetId, ViolationRuleTypes.InvalidFieldValueDataType, field.Alias, rowId, mappedType);
            }

            return null;
        }

        /// <summary>
        /// Проверка пустого значения
        /// </summary>
        /// <param name="value">Входное значение</param>
        /// <returns>true - пустое значение</returns>
        private static bool IsNullOrEmpty(object? value) =>
            value switch
            {
                null => true,
                string s => string.IsNullOrWhiteSpace(s),
                JsonValueKind => (JsonValueKind)value == JsonValueKind.String,
                JsonElement je => je.ValueKind == JsonValueKind.String ? string.IsNullOrWhiteSpace(je.GetString()) : je.ValueKind == JsonValueKind.Null,
                _ => false
            };

        /// <summary>
        /// Создание записи о нарушении правил
        /// </summary>
        /// <param name="dataSetId">Идентификатор набора данных</param>
        /// <param name="type">Тип нарушения</param>
        /// <param name="fieldAlias">Псевдоним поля</param>
        /// <param name="rowId">Идентификатор строки</param>
        /// <param name="messageValues">Значения для подстановки в сообщение</param>
        private void CreateViolationRule(Guid dataSetId, ViolationRuleTypes type, string? fieldAlias = null, object? rowId = null, params object?[] messageValues)
        {
            // The list is taken by indexer with no fallback, so an entry for dataSetId must be
            // created before any value of that data set is converted.
            var rules = _rulesViolations[dataSetId];

            // The enum member name serves as the localization key, for example PrimaryKeyNotSet
            // looks up the resource "PrimaryKeyNotSet".
            var typeString = type.ToString();
            
            // This runs before anything is added, so an unmapped type throws without marking the
            // data set or storing a partial rule.
            var errorType = GetViolationRuleErrorType(type);

            // The data set is marked even when the rule is only a warning, such as
            // ConvertToDataTypeValue.
            _errorsDataSetsIds.Add(dataSetId);
            // With no message values the plain resource is used; otherwise the values are
            // formatted into it.
            rules.Add(new ViolationRule
            {
                Message = messageValues.Length == 0
                    ? _localizer[typeString]
                    : _localizer[typeString, messageValues],
                FieldAlias = fieldAlias,
                MessageValues = messageValues,
                RowId = rowId,
                Type = type,
                ErrorType = errorType
            });
        }

        /// <summary>
        /// Adds a general error, with no field or row, saying that a related data set has errors,
        /// and sets its ErrorType directly because GetViolationRuleErrorType has no mapping for
        /// this type.
        /// </summary>
        private void CreateViolationRuleWithoutSetErrorsDataSet(Guid dataSetId)
        {
            // Same lookup as in CreateViolationRule: the data set's list must already exist.
            var rules = _rulesViolations[dataSetId];
            
            // Do not duplicate the message if it is already set
            if (rules.Any(rule => rule.Type == ViolationRuleTypes.ErrorInRelatedAvailableFieldsDataSet))
                return;
            
            // The data set is marked only when the rule is actually added; the early return above
            // skips both steps.
            _errorsDataSetsIds.Add(dataSetId);
            rules.Add(new ViolationRule
            {
                Message = _localizer["ErrorInRelatedDataSet"],
                FieldAlias = null,
                RowId = null,
                Type = ViolationRuleTypes.ErrorInRelatedAvailableFieldsDataSet,
                ErrorType = ViolationRuleErrorTypes.Error
            });
        }
        
        /// <summary>
        /// Получить тип ошибки нарушения правил
        /// </summary>
        /// <param name="type">Тип нарушения</param>
        /// <returns>Соответствующий тип ошибки</returns>
        /// <exception cref="ArgumentOutOfRangeException">Недопустимый тип нарушения</exception>
        private ViolationRuleErrorTypes GetViolationRuleErrorType(ViolationRuleTypes type)
        {
            // Only ConvertToDataTypeValue maps to a warning. Every other listed type is an error,
            // and any unlisted type, such as ErrorInRelatedAvailableFieldsDataSet, throws.
            return type switch
            {
                ViolationRuleTypes.ConvertToDataTypeValue => ViolationRuleErrorTypes.Warning,
                ViolationRuleTypes.InvalidFieldValueDataType => ViolationRuleErrorTypes.Error,
                ViolationRuleTypes.InvalidBooleanValue => ViolationRuleErrorTypes.Error,
                ViolationRuleTypes.DuplicatedPrimaryKey => ViolationRuleErrorTypes.Error,
                ViolationRuleTypes.RequiredKeyNotSetField => ViolationRuleErrorTypes.Error,
                ViolationRuleTypes.FieldNotFound => ViolationRuleErrorTypes.Error,
                ViolationRuleTypes.PrimaryKeyNotSet => ViolationRuleErrorTypes.Error,
                ViolationRuleTypes.EnumerationValueOutOfList => ViolationRuleErrorTypes.Error,
                ViolationRuleTypes.LinkValueOutOfList => ViolationRuleErrorTypes.Error,
                ViolationRuleTypes.IconValueOutOfList => ViolationRuleErrorTypes.Error,
                ViolationRuleTypes.DuplicatedRow => ViolationRuleErrorTypes.Error,
                ViolationRuleTypes.RelatedValueNotFound => ViolationRuleErrorTypes.Error,
                _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
            };
        }

        /// <summary>
        /// Исключает неиспоьзуемые столбцы из Excel данных.
        /// </summary>
        /// <param name="excelData">Данные Excel для обработки.</param>
        private static void ExcludeUnusedExcelColumn(
            Dictionary<string, object?>[] excelData,
            List<DataSetFieldDto> existingFields, string sanitizeDataSetName)
        {
            HashSet<string> allExcelFields = new HashSet<string>();
            // Array Contains compares with ordinal, case-sensitive string equality, so a header
            // "name" does not match an alias "Name".
            var fieldExistingAliasesArray = existingFields.Select(x => x.Alias).ToArray();
            // The row dictionaries are changed in place. For example, a column "Comment" with no
            // field of that alias is removed from every row.
            foreach (var dictionary in excelData)
            {
                var keys = dictionary.Keys;
                foreach (var key in keys)
                {
                    allExcelFields.Add(key);
                    if (!fieldExistingAliasesArray.Contains(key))
                    {
                        dictionary.Remove(key);
                    }
                }
            }
        }
        
        /// <summary>
        /// Проверка строки на JSON
        /// </summary>
        /// <param name="input">Входная строка</param>
        /// <returns>true - это JSON</returns>
        private static bool IsJson(string input)
        {
            // Проверка на пустую строку
            if (string.IsNullOrWhiteSpace(input))
                return false;

            // Trimming lets values with surrounding spaces pass the bracket check.
            input = input.Trim();

            // Проверка первого и последнего символа
            if (!(input.StartsWith("{") && input.EndsWith("}")) && 
                !(input.StartsWith("[") && input.EndsWith("]")))
                return false;

            try
            {
                // A full parse confirms the text is valid JSON; the document is disposed at once
                // because only success matters.
                using (JsonDocument.Parse(input))
                {
                    return true;
                }
            }
            catch
            {
                // Any parse failure means the text is not JSON.
                return false;
            }
        }
        
        /// <summary>
        /// For a JsonElement string, parsing uses the invariant culture: " 42 " gives 42, while
        /// "4.2" matches no arm and throws. A JSON number uses GetInt32, which throws for 4.5 or
        /// values above int range. Any other object goes through Convert.ToInt32.
        /// </summary>
        private static int ConvertToInt32(object value)
        {
            if (value is JsonElement je)
            {
                return je.ValueKind switch
                {
                    JsonValueKind.String when int.TryParse(je.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) => i,
                    JsonValueKind.Number => je.GetInt32(),
                    _ => throw new InvalidCastException($"Cannot convert JsonElement of kind {je.ValueKind} to Int32")
                };
            }
            return Convert.ToInt32(value);
        }
        
        /// <summary>
        /// Commas are replaced by dots before parsing, so "1,5" gives 1.5, while "1,234.5" becomes
        /// "1.234.5" and fails. Non-JSON values use Convert.ToDecimal.
        /// </summary>
        private static decimal ConvertToDecimal(object value)
        {
            if (value is JsonElement je)
            {
                return je.ValueKind switch
                {
                    JsonValueKind.String when decimal.TryParse(je.GetString()?.Replace(',', '.'),
                        NumberStyles.Number, CultureInfo.InvariantCulture, out var d) => d,
                    JsonValueKind.Number => je.GetDecimal(),
                    _ => throw new InvalidCastException($"Cannot convert JsonElement of kind {je.ValueKind} to Decimal")
                };
            }
            return Convert.ToDecimal(value);
        }
        
        /// <summary>
        /// For a JsonElement, true/false kinds and the strings "true"/"false" in any case are
        /// accepted, plus "1"/"0", "истина"/"ложь" in any case, and the numbers 1/0. A number such
        /// as 1.5 makes GetInt32 throw, and the caller catches that.
        /// </summary>
        private static bool ConvertToBoolean(object value)
        {
            if (value is JsonElement je)
            {
                return je.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.String when bool.TryParse(je.GetString(), out var b) => b,
                    JsonValueKind.String when je.GetString() == "1" => true,
                    JsonValueKind.String when je.GetString()?.ToLower() == "истина" => true,
                    JsonValueKind.String when je.GetString() == "0" => false,
                    JsonValueKind.String when je.GetString()?.ToLower() == "ложь" => false,
                    JsonValueKind.Number when je.GetInt32() == 1 => true,
                    JsonValueKind.Number when je.GetInt32() == 0 => false,
                    _ => throw new InvalidCastException($"Cannot convert JsonElement of kind {je.ValueKind} to Boolean")
                };
            }
            // Non-JSON values go to Convert.ToBoolean, where a nonzero number gives true and a
            // string must read "true" or "false".
            return Convert.ToBoolean(value);
        }
    }
}

/*
 * Checks that a set of field values, keyed by field id strings, match existing rows in the
 * catalog-schema tables of the related datasets. Fields that point at another dataset through both
 * composite foreign key ids are grouped by that target dataset, and each group is checked with one
 * parameterized EXISTS query that joins all its columns with AND. Fields with neither id are each
 * checked alone against their own dataset's table. A missing row returns false, while unknown
 * fields, missing tables or unresolved related fields throw. The shared _schemaName is set once at
 * the start and read by every table-existence check afterwards.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ardalis.Specification;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Npgsql;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.Common.Enums;
using Microsoft.EntityFrameworkCore;
using WelveLia.Shared.Helpers;
using WelveLia.Infrastructure.Repositories.Specifications.DataSet;
using WelveLia.Infrastructure.Repositories.Specifications.DatasetField;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Data.Common;

namespace WelveLia.Services.TableManagement
{
    public partial class TableManagementService : ITableManagementService
    {
        /// <summary>
        /// An empty dictionary skips both loops and returns true. A field with only one of the two
        /// composite ids set lands in neither list and is never checked against any table.
        /// </summary>
        public async Task<bool> ValidateCompositeForeignKeyAsync(Dictionary<string, object> compositeKey, CancellationToken cancellationToken = default)
        {
            // Every table existence check and table name below uses the catalogs schema.
            SetSchemaName(DataSetType.Catalog);
            
            // التحقق من أن جميع الحقول موجودة في DataSet
            foreach (var fieldId in compositeKey.Keys)
            {
                // new Guid throws FormatException for a key that is not a GUID string, before any
                // database access happens.
                ValidateFieldId(new Guid(fieldId));
            }

            // استرجاع معلومات الحقول من DataSetField
            var querySpec = new DatasetFieldQuerySpec()
                .WithWhere(x => compositeKey.Keys.Select(k => new Guid(k)).Contains(x.Id));
            
            // Loads the definitions for all keys in one query, filtered by the parsed ids.
            var allDataSetFields = await _unitOfWork.DataSetFields
                .ListBySpecAsync(querySpec, cancellationToken);

            // A count mismatch means at least one id has no field definition. Two keys that differ
            // only in letter case parse to the same GUID and return one row, which also fails
            // here.
            if (allDataSetFields.Count != compositeKey.Keys.Count)
            {
                throw new BusinessValidationException(_localizer["FieldNotFoundInDataset"]);
            }

            // تجميع الحقول التي لها DatasetIdForCompositeForeignKey
            var fieldsWithComposite = allDataSetFields
                .Where(field => field.DatasetIdForCompositeForeignKey.HasValue && field.FieldIdForCompositeForeignKey.HasValue)
                .GroupBy(field => field.DatasetIdForCompositeForeignKey.Value, field => new
                {
                    DatasetId = field.DatasetIdForCompositeForeignKey.Value,
                    FieldId = field.FieldIdForCompositeForeignKey.Value,
                    CompositeValue = compositeKey[field.Id.ToString()]
                })
                .ToList();

            // استرجاع جميع الحقول التي ليس لها DatasetIdForCompositeForeignKey للحصول على القيم من compositeKey
            var fieldsWithoutComposite = allDataSetFields
                .Where(field => !field.DatasetIdForCompositeForeignKey.HasValue && !field.FieldIdForCompositeForeignKey.HasValue)
                .ToList();

            // التحقق من كل مجموعة حقول (composite key set) بشكل منفصل
            foreach (var compositeFieldGroup in fieldsWithComposite)
            {
                // The group key is the referenced dataset, so each iteration queries exactly one
                // table.
                var datasetId = compositeFieldGroup.Key;
                
                // الحصول على اسم الجدول
                string fullTableName = GetTableNameWithSchema(datasetId);
                
                // التحقق من وجود الجدول
                if (!await TableExistsAsync(_schemaName, GetTableName(datasetId), cancellationToken))
                {
                    throw new NotFoundException(_localizer["TableNotFound", _schemaName, fullTableName]);
                }

                // Loads the referenced dataset with its fields so each
                // FieldIdForCompositeForeignKey can be resolved to a column name.
                DataSetQuerySpec querySpec1 = new DataSetQuerySpec()
                    .WithWhere(x => x.Id == datasetId)
                    .WithFields();
                var dataSetTable=await _unitOfWork.DataSets
                    .GetBySpecAsync(querySpec1, cancellationToken);

                // بناء شرط WHERE من المفتاح المركب
                var whereConditions = new List<string>();
                var parameters = new List<NpgsqlParameter>();

                foreach (var compositeField in compositeFieldGroup)
                {
                    // الحصول على اسم الحقل المرتبط من DataSetField
                    var field = dataSetTable.Fields.FirstOrDefault(d => d.Id == compositeField.FieldId);
                    // The referenced field id must belong to the dataset the group points at;
                    // otherwise validation fails here.
                    if (field == null)
                    {
                        throw new BusinessValidationException(_localizer["RelatedFieldNotFound", compositeField.FieldId]);
                    }

                    // The value is checked against the referenced column's definition, then
                    // converted with that same field and bound as a parameter rather than placed
                    // in the SQL text.
                    ValidateFieldValue(field, compositeField.CompositeValue);
                    var convertedValue = ConvertValue(field, compositeField.CompositeValue);
                    // Both this line and the next read parameters.Count before the Add, so their
                    // indices match: the first field gets @value0 in both places, the second
                    // @value1.
                    whereConditions.Add($"{_dialect.QuoteIdentifier(field.Name)} = @value{parameters.Count}");
                    parameters.Add(new NpgsqlParameter($"@value{parameters.Count}", convertedValue));
                }

                // بناء شرط WHERE
                var whereClause = string.Join(" AND ", whereConditions);

                // التحقق من وجود البيانات في DataSet table
                var existsQuery = $@"
                SELECT EXISTS (
                    SELECT 1 
                    FROM {fullTableName}
                    WHERE {whereClause}
                    LIMIT 1
                );";

                // With two fields in a group the clause reads "a" = @value0 AND "b" = @value1, so
                // only a row matching both values counts.
                var exists = await _sqlDatabaseService.ExecuteScalarAsync(existsQuery, cancellationToken, parameters.ToArray());
                
                // Returns at the first group with no matching row, so later groups and unlinked
                // fields are not queried.
                if (!Convert.ToBoolean(exists))
                {
                    return false;
                }
            }

            // التحقق من الحقول التي ليس لها DatasetIdForCompositeForeignKey
            foreach (var field in fieldsWithoutComposite)
            {
                // An unlinked field is checked against its own dataset's table, not a referenced
                // one.
                var datasetId = field.DataSetId;
                string fullTableName = GetTableNameWithSchema(datasetId);
                
                if (!await TableExistsAsync(_schemaName, GetTableName(datasetId), cancellationToken))
                {
                    throw new NotFoundException(_localizer["TableNotFound", _schemaName, fullTableName]);
                }
                
                // استرجاع معلومات الحقل من DataSetField أولاً
                DataSetQuerySpec querySpec1 = new DataSetQuerySpec()
                    .WithWhere(x => x.Id == datasetId)
                    .WithFields();
                var dataSetTable=await _unitOfWork.DataSets
                    .GetBySpecAsync(querySpec1, cancellationToken);
                
                // الحصول على قيمة الحقل من compositeKey

                var fieldInfo =dataSetTable.Fields.FirstOrDefault(d => d.Id == field.Id);
                if (fieldInfo == null)
                {
                    throw new BusinessValidationException(_localizer["RelatedFieldNotFound", field.Id]);
                }
                // The value is read back through field.Id.ToString(), so the key in compositeKey
                // must match that string form.
                var compositeValue = compositeKey[field.Id.ToString()];

                // التحقق من قيمة الحقل باستخدام Validation
                ValidateFieldValue(fieldInfo, compositeValue);

                var convertedValue = ConvertValue(fieldInfo,compositeValue );
                
                // التحقق من وجود البيانات في DataSet table
                var existsQuery = $@"
                SELECT EXISTS (
                    SELECT 1 
                    FROM {fullTableName}
                    WHERE {_dialect.QuoteIdentifier(fieldInfo.Name)} = @value
                    LIMIT 1
                );";

                // Each unlinked field gets its own single-condition query with one parameter named
                // @value.
                var exists = await _sqlDatabaseService.ExecuteScalarAsync(existsQuery,cancellationToken, new[] { new NpgsqlParameter("@value", convertedValue) });
                
                if (!Convert.ToBoolean(exists))
                {
                    return false;
                }
            }

            // Reached only when every group and every unlinked field found a matching row.
            return true;
        }

    }
}

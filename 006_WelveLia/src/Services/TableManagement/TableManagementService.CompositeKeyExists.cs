using Ardalis.Specification;
using Microsoft.Extensions.Localization;
using Npgsql;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Infrastructure.Repositories.Specifications.DatasetField;
using WelveLia.Projections.Models;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;
using System.Data.Common;
using System.Text.Json;

namespace WelveLia.Services.TableManagement
{
    public partial class TableManagementService : WelveLia.Application.Interfaces.TableManagement.ITableManagementService
    {
        /// <summary>
        /// Checks the user table behind the given fields for a row whose key columns equal the
        /// supplied values. Dictionary keys must be field IDs in GUID form.
        /// </summary>
        public async Task<bool> TableCompositeKeyExistsAsync(Dictionary<string, object> compositeKey, CancellationToken cancellationToken = default)
        {
            // Must run first, because _schemaName is read by the table-existence check and the
            // not-found message below.
            SetSchemaName(DataSetType.Table);

            // Validate that all keys in the dictionary are valid field IDs
            foreach (var fieldIdKey in compositeKey.Keys)
            {
                // Guid.Parse throws FormatException on a key not in GUID form, before any query
                // runs.
                ValidateFieldId(Guid.Parse(fieldIdKey));
            }

            // Use specification to find all fields matching the key IDs
            var keyFields = await _unitOfWork.DataSetFields.ListBySpecAsync(
                new DatasetFieldQuerySpec()
                    .WithWhere(x => compositeKey.Keys
                        .Select(k => Guid.Parse(k))
                        .Contains(x.Id)),
                cancellationToken);
            var keyFieldsList = keyFields.ToList();

            // Validate that all provided keys exist
            if (keyFieldsList.Count != compositeKey.Keys.Count)
            {
                throw new BusinessValidationException(_localizer["NotAllFieldsFoundForCompositeKey"]);
            }

            // Get the dataset ID (assuming all fields belong to the same dataset)
            var datasetId = keyFieldsList.First().DataSetId;
            // An empty dictionary passes the count check (0 = 0), so First() throws
            // InvalidOperationException here.
            var fullTableName = GetTableNameWithSchema(datasetId);

            // Check if the table actually exists in the database
            // Use TableExistsAsync with specific schema and table name checks
            bool tableExists = await TableExistsAsync(_schemaName, GetTableName(datasetId), cancellationToken);
            if (!tableExists)
            {
                throw new NotFoundException(_localizer["TableNotFound", _schemaName, fullTableName]);
            }

            // Build WHERE conditions using constructor field IDs as keys and values from the dictionary
            var whereConditions = new List<string>();
            var parameters = new List<NpgsqlParameter>();

            foreach (var field in keyFieldsList)
            {
                // Lookup uses the lowercase hyphenated GUID form, so a key given in upper case or
                // with braces passes the checks above but still fails here as a missing value.
                var fieldIdString = field.Id.ToString();

                // Find the corresponding value in the dictionary
                if (!compositeKey.TryGetValue(fieldIdString, out var keyValue))
                {
                    throw new BusinessValidationException(_localizer["MissingCompositeKeyValue", fieldIdString]);
                }

                // Validate the field value
                ValidateFieldValue(field, keyValue);

                // Convert value using shared typed conversion method
                var convertedValue = ConvertValue(field, keyValue);

                // Use the field's position for parameter naming
                var paramName = $"@k{parameters.Count}_value";
                whereConditions.Add($"{_dialect.QuoteIdentifier(field.Name)} = {paramName}");
                // The parameter name comes from the field's position: the first field binds as
                // @k0_value. Only the column name in the condition is quoted.
                parameters.Add(new NpgsqlParameter(paramName, convertedValue));
            }

            // Joined with AND so a row must match every key field, e.g. "A" = @k0_value AND "B" =
            // @k1_value.
            var whereClause = string.Join(" AND ", whereConditions);

            // Keep parameterized query for existence check
            var sql = $@"
            SELECT EXISTS (
                SELECT 1 
                FROM {fullTableName}
                WHERE {whereClause}
                LIMIT 1
            );";

            var result = await _sqlDatabaseService.ExecuteScalarAsync(sql, cancellationToken, parameters.ToArray());
            return Convert.ToBoolean(result);
        }
    }
}

/*
 * Resolves catalog property values in batches by reading rows straight from per-data-set
 * PostgreSQL tables. It also holds helpers for schema and table naming, table existence checks and
 * field value checks. GetCatalogPropertiesAsync first sets the shared _schemaName to the catalog
 * schema. It then loads data set metadata and the set of existing tables, and groups requests by
 * data set and by main/additional field pair so that each group runs chunked primary-key IN
 * queries. Rows are indexed by a normalized key so numeric values of different CLR types still
 * match. Several helpers read _schemaName, so SetSchemaName must run before them.
 */
#region

using System.Data.Common;
using System.Globalization;
using MapsterMapper;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;
using WelveLia.Application.DTOs.Common.Converters;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Persistence.Builders;
using WelveLia.Infrastructure.Persistence.Configuration;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.Repositories.Specifications.DataSet;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;

#endregion

namespace WelveLia.Services.TableManagement;

public partial class TableManagementService : ITableManagementService
{
    /// <summary>
    /// Caps the parameters per SELECT; for example, 2500 distinct keys become three queries of
    /// 1000, 1000 and 500 keys.
    /// </summary>
    private const int CatalogKeysPerQuery = 1000;

    private readonly IDataTypeMapper _dataTypeMapper;
    private readonly ISqlDialect _dialect;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly ILogger<TableManagementService> _logger;
    /// <summary>
    /// Mutable per-instance state, null until SetSchemaName assigns it.
    /// </summary>
    private string? _schemaName;
    private readonly ISqlDatabaseService _sqlDatabaseService;
    private readonly IUnitOfWork _unitOfWork;
    private readonly PSDatabaseContext _databaseContext;
    private readonly IBranchResolverService _branchResolver;
    private readonly IAggregateRepository<MapAggregate> _mapRepository;
    private readonly IHotLayerStore _hotLayerStore;

    public async Task<Dictionary<Guid, List<CatalogPropertyDto>?>> GetCatalogPropertiesAsync(List<CatalogPropertyRequestDto2> propertyRequestDto, CancellationToken cToken)
    {
        // Keyed by PropertyId; every requested property ends up present, with null when nothing
        // could be loaded for it.
        Dictionary<Guid, List<CatalogPropertyDto>?> result = new();
        if (propertyRequestDto.Count == 0)
        {
            return result;
        }

        SetSchemaName(DataSetType.Catalog);
        var baseDataTypes = (await _unitOfWork.BaseTypes.GetAllAsync(cToken)).ToArray();

        var dataSetIds = propertyRequestDto.Select(x => x.DataSetId).Distinct().ToList();

        var specification = new DataSetQuerySpec().WithFields().WithWhere(ds => dataSetIds.Contains(ds.Id));

        var dataSets = (await _unitOfWork.DataSets.ListBySpecAsync(specification, cToken)).ToDictionary(ds => ds.Id);
        var existingTables = await GetExistingTablesAsync(dataSetIds.Select(GetTableName).ToList(), cToken);

        foreach (var group in propertyRequestDto.GroupBy(x => x.DataSetId))
        {
            cToken.ThrowIfCancellationRequested();

            foreach (var request in group)
            {
                // Pre-filled with null so that properties are still returned when their table,
                // data set or fields are missing; a repeated PropertyId is overwritten by the
                // later request.
                result[request.PropertyId] = null;
            }

            // A data set whose table is absent from the catalog schema, or whose metadata was not
            // found, leaves its properties null.
            if (!existingTables.Contains(GetTableName(group.Key)) || !dataSets.TryGetValue(group.Key, out var dataSet))
            {
                continue;
            }

            var fields = dataSet.Fields.ToDictionary(field => field.Id);
            // First throws InvalidOperationException if the data set has no field flagged as
            // primary key.
            var primaryKey = dataSet.Fields.First(field => field.IsPrimaryKey);

            // Requests that share the same main and additional field reuse one set of queries and
            // one column list.
            foreach (var technicalGroup in group.GroupBy(x => new { x.MainFieldId, x.AdditionalFieldId }))
            {
                if (!fields.TryGetValue(technicalGroup.Key.MainFieldId, out var mainField))
                {
                    continue;
                }

                DataSetField? additionalField = null;
                // A requested additional field that does not exist skips the whole group; a null
                // AdditionalFieldId just means no additional column.
                if (technicalGroup.Key.AdditionalFieldId is { } additionalFieldId && !fields.TryGetValue(additionalFieldId, out additionalField))
                {
                    continue;
                }

                // Each request's row ids are converted for the primary key field, and null or
                // DBNull results are dropped. The rest are deduplicated by normalized key, so 5
                // given as int and as long counts once.
                var requests = technicalGroup.Select(request => new
                {
                    Request = request,
                    Keys = request.RowIds
                        .Select(id => ConvertValue(primaryKey, id))
                        .Where(id => id is not null and not DBNull)
                        .DistinctBy(CatalogRowKey)
                        .ToArray()
                }).ToArray();
                // The union across the group's requests, so each key is queried only once even if
                // many properties ask for it.
                var keysToLoad = requests.SelectMany(request => request.Keys).DistinctBy(CatalogRowKey).ToArray();

                if (keysToLoad.Length == 0)
                {
                    continue;
                }

                Dictionary<object, List<Dictionary<string, object>>> rowsByKey = new();
                // OfType removes the null when there is no additional field, and Distinct avoids
                // selecting a column twice, for example when the main field is the primary key.
                var selectColumns = new[] { mainField.Name, primaryKey.Name, additionalField?.Name }.OfType<string>().Distinct()
                    .Select(_dialect.QuoteIdentifier);
                var selectedColumns = string.Join(", ", selectColumns);
                var tableName = GetTableNameWithSchema(dataSet.Id);
                var keyColumn = _dialect.QuoteIdentifier(primaryKey.Name);

                foreach (var keysChunk in keysToLoad.Chunk(CatalogKeysPerQuery))
                {
                    // Parameter names restart at @pk_0 for every chunk, because each chunk is a
                    // separate command.
                    var parameters = keysChunk.Select((key, index) => new NpgsqlParameter($"@pk_{index}", key)).ToArray();
                    var query = $"SELECT {selectedColumns}\r\n" +
                                $"FROM {tableName}\r\n" +
                                $"WHERE {keyColumn} IN ({string.Join(", ", parameters.Select(p => p.ParameterName))})";
                    var resultRows = await _sqlDatabaseService.ExecuteQueryAsync(query, cToken, parameters);

                    foreach (var row in resultRows)
                    {
                        // Rows are grouped by the normalized key. A key that matches several rows
                        // keeps all of them in query order.
                        var rowKey = CatalogRowKey(row[primaryKey.Name]);
                        if (!rowsByKey.TryGetValue(rowKey, out var rows))
                        {
                            rowsByKey[rowKey] = rows = new List<Dictionary<string, object>>();
                        }

                        rows.Add(row);
                    }
                }

                var mainType = MapDataSetFieldType.MapDataSetFieldTypeToBaseType(mainField.DataType, baseDataTypes);
                var additionalType = additionalField is null ? null : MapDataSetFieldType.MapDataSetFieldTypeToBaseType(additionalField.DataType, baseDataTypes);
                foreach (var item in requests)
                {
                    cToken.ThrowIfCancellationRequested();
                    List<CatalogPropertyDto> properties = new();
                    foreach (var key in item.Keys)
                    {
                        if (!rowsByKey.TryGetValue(CatalogRowKey(key), out var rows))
                        {
                            continue;
                        }

                        // A request with exactly one row id gets only the first matching row; with
                        // several ids, every row per key is returned.
                        var nestedRows = item.Request.RowIds.Length == 1 ? rows.Take(1) : rows;
                        foreach (var row in nestedRows)
                        {
                            properties.Add(ToCatalogProperty(dataSet.Id, row, primaryKey, mainField, additionalField, mainType, additionalType));
                        }
                    }

                    // An empty result is stored as null, the same as an unloadable property.
                    result[item.Request.PropertyId] = properties.Count == 0 ? null : properties;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Boxed int 5 and boxed long 5 are not Equal, so every integral type and decimal is widened to
    /// decimal. That makes 5, 5L and 5m the same dictionary key. Other values such as Guid or
    /// string are returned unchanged.
    /// </summary>
    private static object CatalogRowKey(object value)
    {
        return value is sbyte or byte or short or ushort or int or uint or long or ulong or decimal
            ? Convert.ToDecimal(value, CultureInfo.InvariantCulture)
            : value;
    }

    /// <summary>
    /// The row must hold the primary key and main field columns, or the indexer throws
    /// KeyNotFoundException. The additional value is read with TryGetValue and becomes null when
    /// the column is absent.
    /// </summary>
    private static CatalogPropertyDto ToCatalogProperty(Guid dataSetId, Dictionary<string, object> row, DataSetField primaryKey,
        DataSetField mainField, DataSetField? additionalField, BaseType? mainType, BaseType? additionalType)
    {
        return new CatalogPropertyDto
        {
            DataSetId = dataSetId,
            RowId = row[primaryKey.Name],
            MainFieldValue = new CatalogFieldValueDto(mainField.Alias, mainType?.Id, mainType?.DataType, row[mainField.Name]),
            AdditionFieldValue = additionalField is not null && row.TryGetValue(additionalField.Name, out var additionalValue)
                ? new CatalogFieldValueDto(additionalField.Alias, additionalType?.Id, additionalType?.DataType, additionalValue)
                : null
        };
    }

    /// <summary>
    /// Returns the subset of the given names that exist in the current _schemaName. The whole list
    /// is passed as one array parameter to ANY, so one query covers all names; an empty list skips
    /// the database.
    /// </summary>
    private async Task<HashSet<string>> GetExistingTablesAsync(List<string> tableNames, CancellationToken cToken)
    {
        if (tableNames.Count == 0) return new HashSet<string>();

        var query = """
                    SELECT table_name
                    FROM information_schema.tables
                    WHERE table_schema = @schema
                    AND table_name = ANY(@tableNames)
                    """;
        DbParameter[] parameters =
        [
            new NpgsqlParameter("@schema", _schemaName),
            new NpgsqlParameter("@tableNames", tableNames.ToArray())
        ];
        var resultRows = await _sqlDatabaseService.ExecuteQueryAsync(query, cToken, parameters);
        return resultRows.Select(row => (string)row["table_name"]).ToHashSet();
    }

    #region Private methods

    /// <summary>
    /// Only OrgStructure and Catalog have schemas; any other type throws, leaving the previous
    /// _schemaName in place.
    /// </summary>
    private void SetSchemaName(DataSetType dataSetType)
    {
        _schemaName = dataSetType switch
        {
            DataSetType.OrgStructure => SchemaNames.DataSets,
            DataSetType.Catalog => SchemaNames.Catalogs,
            _ => throw new ArgumentOutOfRangeException(nameof(dataSetType), dataSetType, null)
        };
    }

    /// <summary>
    /// Throws a localized NotFoundException instead of returning null, so callers always get a data
    /// set.
    /// </summary>
    private async Task<DataSet> GetDataSetAsync(Guid dataSetId, CancellationToken cToken)
    {
        if (await _unitOfWork.DataSets.GetByIdAsync(dataSetId, cToken) is not { } dataSet)
        {
            throw new NotFoundException(_localizer["DataSetNotFound", dataSetId]);
        }

        return dataSet;
    }

    /// <summary>
    /// Uses Guid's default lowercase hyphenated format, e.g.
    /// dataset_3f2504e0-4f89-11d3-9a0c-0305e82c3301; GetExistingTablesAsync compares against these
    /// exact names.
    /// </summary>
    public static string GetTableName(Guid dataSetId)
    {
        return "dataset_" + dataSetId;
    }


    /// <summary>
    /// Получает полное имя таблицы со схемой
    /// </summary>
    private string GetTableNameWithSchema(Guid dataSetId)
    {
        // Schema and table are quoted separately so they form a qualified schema.table name. The
        // null-forgiving operator relies on SetSchemaName having run.
        return $"{_dialect.QuoteIdentifier(_schemaName!)}.{_dialect.QuoteIdentifier(GetTableName(dataSetId))}";
    }

    /// <summary>
    /// Overload for a raw table name instead of a data set id.
    /// </summary>
    private string GetTableNameWithSchema(string dataSetName)
    {
        return $"{_dialect.QuoteIdentifier(_schemaName)}.{_dialect.QuoteIdentifier(dataSetName)}";
    }

    /// <summary>
    /// Получает название в кавычках
    /// </summary>
    private string Quote(DataSetField field)
    {
        return Quote(field.Name);
    }

    private string Quote(string identifier)
    {
        return _dialect.QuoteIdentifier(identifier);
    }


    /// <summary>
    /// Same mapping as SetSchemaName, but it returns the name without changing the instance's
    /// schema state.
    /// </summary>
    private static string GetSchemaName(DataSetType dataSetType)
    {
        return dataSetType switch
        {
            DataSetType.OrgStructure => SchemaNames.DataSets,
            DataSetType.Catalog => SchemaNames.Catalogs,
            _ => throw new ArgumentOutOfRangeException(nameof(dataSetType))
        };
    }

    private async Task EnsureSchemaExists(DataSetType dataSetType, CancellationToken cToken = default)
    {
        var schemaName = GetSchemaName(dataSetType);
        // The schema name is wrapped in literal double quotes here rather than through the
        // dialect.
        var sql = $"CREATE SCHEMA IF NOT EXISTS \"{schemaName}\";";

        await _sqlDatabaseService.ExecuteNonQueryAsync(sql, cToken);
    }

    private string GetFieldNameById(Guid dataSetId, Guid fieldId, CancellationToken cToken)
    {
        // The lookup uses the field id alone; dataSetId only appears in the error message.
        if (_unitOfWork.DataSetFields.GetByIdAsync(fieldId, cToken).Result is not { } dataSetField)
        {
            throw new BusinessValidationException(_localizer["FieldNotFoundInDataSetWithId", fieldId, dataSetId]);
        }

        return dataSetField.Name;
    }

    private static Dictionary<string, string> GetAliasToNameMapping(DataSet dataSet)
    {
        // ToDictionary throws ArgumentException if two fields share an alias that differs only by
        // case.
        var mapping = dataSet.Fields
            .ToDictionary(f => f.Alias, f => f.Name, StringComparer.OrdinalIgnoreCase);

        return mapping;
    }

    private static Dictionary<string, string> GetNameToAliasMapping(DataSet dataSet)
    {
        // Likewise throws when two field names collide ignoring case.
        var mapping = dataSet.Fields
            .ToDictionary(f => f.Name, f => f.Alias, StringComparer.OrdinalIgnoreCase);

        return mapping;
    }

    private void ValidateBaseDataSetId(Guid baseDataSetId)
    {
        // Only Guid.Empty is rejected here; whether the data set exists is checked elsewhere.
        if (baseDataSetId == Guid.Empty)
        {
            throw new ArgumentException(_localizer["InvalidDataSetId"], nameof(baseDataSetId));
        }
    }

    private void ValidateFieldId(Guid fieldId)
    {
        if (fieldId == Guid.Empty)
        {
            throw new ArgumentException(_localizer["InvalidFieldId"]);
        }
    }

    private async Task<bool> TableExistsAsync(string schemaName, string tableName, CancellationToken cToken)
    {
        var sql = $"""
                   SELECT EXISTS (
                                   SELECT 1
                                   FROM information_schema.tables
                                   WHERE table_schema = @schema
                                     AND table_name = @table
                               );
                   """;

        DbParameter[] parameters =
        [
            new NpgsqlParameter("@schema", schemaName),
            new NpgsqlParameter("@table", tableName)
        ];

        // EXISTS yields a single boolean, which Convert.ToBoolean unboxes.
        var exists = await _sqlDatabaseService.ExecuteScalarAsync(sql, cToken, parameters);
        return Convert.ToBoolean(exists);
    }

    private async Task ValidateTablesExistAsync(string baseTableName, List<DataSet> joinDataSets, CancellationToken cToken)
    {
        // The base table is checked first, then each join table in list order, so the first
        // missing table decides the exception.
        var baseTableExists = await TableExistsAsync(_schemaName!, baseTableName, cToken);
        if (!baseTableExists)
        {
            throw new NotFoundException(_localizer["TableNotFound", _schemaName!, baseTableName]);
        }

        foreach (var joinDataSet in joinDataSets)
        {
            var joinTableName = GetTableName(joinDataSet.Id);
            var joinTableExists = await TableExistsAsync(_schemaName!, joinTableName, cToken);
            if (!joinTableExists)
            {
                throw new NotFoundException(_localizer["JoinTableNotFound", _schemaName!, joinTableName]);
            }
        }
    }

    private void ValidateFieldValue(DataSetField field, object? value)
    {
        // Null and DBNull are treated alike throughout the checks below.
        var isNull = value is null or DBNull;

        // Boolean fields accept null even when required; the comparison ignores case under the
        // current culture.
        if (field.DataType.Equals("boolean", StringComparison.CurrentCultureIgnoreCase) && isNull)
        {
            return;
        }

        if (!field.IsRequired && isNull)
        {
            return;
        }

        // A required primary key with a null value is not rejected here and falls through to the
        // type switch below with a null value.
        if (field.IsRequired && isNull && !field.IsPrimaryKey)
        {
            throw new BadRequestException(_localizer["FieldIsRequiredAndCannotBeNull", field.Name]);
        }

        // The mapped database type is upper-cased so that the switch labels match regardless of
        // the mapper's casing.
        var dbType = _dataTypeMapper.MapToDatabaseType(field.DataType).ToUpper();
        var scope = new FieldConversionScope(field);

        // DECIMAL is matched by prefix, so any precision such as DECIMAL(18,2) passes; a mapped
        // type not listed here throws as unsupported. A request's values arrive as JsonElement.
        var isValid = dbType switch
        {
            "INT" or "INTEGER" => value is short or long || IsValueOfType<int>(value, ref scope),
            "VARCHAR(1000)" or "TEXT" => IsValueOfType<string>(value, ref scope),
            "BOOLEAN" => IsValueOfType<bool>(value, ref scope),
            _ when dbType.StartsWith("DECIMAL") => value is float or double || IsValueOfType<decimal>(value, ref scope),
            _ => throw new BadRequestException(_localizer["UnsupportedFieldDataType", field.DataType, field.Name])
        };

        if (!isValid)
        {
            throw new BadRequestException(_localizer["FieldExpectsValueOfType", field.DataType, field.Name]);
        }
    }


    /// <summary>
    /// Проверяет, можно ли сконвертировать значение (БЕЗ выполнения конвертации)
    /// </summary>
    public bool CanConvertValue(DataSetField field, object? value)
    {
        // ConvertValue is run only for its exception; only BadRequestException maps to false, and
        // any other exception propagates.
        try
        {
            ConvertValue(field, value);
            return true;
        }
        catch (BadRequestException)
        {
            return false;
        }
    }

    #endregion
}

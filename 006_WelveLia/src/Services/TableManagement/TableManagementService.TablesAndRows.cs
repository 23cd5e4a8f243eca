/*
 * Converts incoming row and filter values to the column types a data set declares, turns filter
 * specifications into typed WHERE tuples and data set fields into SELECT entries, and creates,
 * alters, updates and deletes the PostgreSQL tables behind data sets. ConvertValue is the shared
 * conversion point: BuildWhereClauseAsync and ProcessValueForOperator both route values through
 * it, so its parsing and truncation rules also apply to filters. Table names are qualified through
 * QueryContext: BuildSelectFields reads the base table's alias with GetTableAlias but registers
 * joined tables itself, while BuildWhereClauseAsync registers every filtered table. The table and
 * row operations each call SetSchemaName with the data set type before building any SQL, and
 * CreateTableAsync then reads _schemaName for the table name.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Extensions.DataSet;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Application.Specifications.DataSet;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Persistence.Builders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.DDLQueryBuilders;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared.Extensions;

namespace WelveLia.Services.TableManagement;

/// <summary>
/// Provides table management operations within a PostgreSQL schema,
/// including table creation and dynamic SQL generation utilities.
/// </summary>
public partial class TableManagementService : ITableManagementService
{
    /// <summary>
    /// Dispatches on the field's mapped database type, not on its simple type name, and accepts
    /// three input shapes: JsonElement, string, or an already-typed value. Example: the string
    /// "12,349" for a DECIMAL column becomes "12.349", parses to 12.349 and is truncated to 12.34.
    /// </summary>
    public object ConvertValue(DataSetField field, object value)
    {
        // Null and DBNull both come back as DBNull.Value, so the result can be bound straight to a
        // SQL parameter.
        if (value == null || value is DBNull) return DBNull.Value;

        // Upper-casing lets the case labels match mapper output in any case; any mapped type not
        // listed below falls to a default branch and is rejected.
        var normalizedDataType = _dataTypeMapper.MapToDatabaseType(field.DataType).ToUpper();

        if (value is JsonElement je)
        {
            switch (normalizedDataType)
            {
                case "INT":
                case "INTEGER":
                    // JsonElement.GetInt32 throws a FormatException rather than a
                    // BadRequestException when the number has a fraction or does not fit in Int32,
                    // e.g. 1.5 or 3000000000.
                    if (je.ValueKind == JsonValueKind.Number) return je.GetInt32();
                    // Numeric strings inside JSON are also accepted, parsed with the invariant
                    // culture, so "42" becomes 42 but "4 2" is rejected.
                    if (je.ValueKind == JsonValueKind.String &&
                        int.TryParse(je.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i_from_je_string)) return i_from_je_string;
                    throw new BadRequestException(_localizer["FieldExpectsIntegerValue", field.Name]);

                // The prefix match covers DECIMAL with or without a precision and scale suffix.
                case var dt when dt.StartsWith("DECIMAL"):
                    // Truncation is always to two places whatever the column's scale, and it goes
                    // toward zero: 3.999 becomes 3.99 and -3.999 becomes -3.99.
                    if (je.ValueKind == JsonValueKind.Number) return TruncateDecimal(je.GetDecimal(), 2);
                    // The comma is replaced first so "3,5" parses as 3.5; as a side effect a
                    // thousands-separated "1,234.5" turns into "1.234.5" and fails to parse.
                    if (je.ValueKind == JsonValueKind.String &&
                        decimal.TryParse(je.GetString()?.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var d_from_je_string)) return TruncateDecimal(d_from_je_string, 2);
                    throw new BadRequestException(_localizer["FieldExpectsDecimalValue", field.Name]);

                case "VARCHAR(1000)":
                case "TEXT":
                    // Only JSON strings are allowed for text columns; numbers or booleans are not
                    // turned into text.
                    if (je.ValueKind == JsonValueKind.String) return je.GetString()?.Trim();
                    throw new BadRequestException(_localizer["FieldExpectsStringValue", field.Name]);

                case "BOOLEAN":
                    // bool.TryParse accepts "true" or "false" in any letter case but not "1", "0"
                    // or "yes".
                    if (je.ValueKind == JsonValueKind.True || je.ValueKind == JsonValueKind.False) return je.GetBoolean();
                    if (je.ValueKind == JsonValueKind.String &&
                        bool.TryParse(je.GetString(), out var b_from_je_string)) return b_from_je_string;
                    throw new BadRequestException(_localizer["FieldExpectsBooleanValue", field.Name]);
                default:
                    // In the JSON branch an unlisted type raises NotSupportedException.
                    throw new NotSupportedException(_localizer["UnsupportedFieldDataType", field.DataType, field.Name]);
            }
        }

        // Plain strings follow the same per-type parsing as JSON strings, with text always
        // accepted.
        if (value is string stringValue)
        {
            switch (normalizedDataType)
            {
                case "INT":
                case "INTEGER":
                    if (int.TryParse(stringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
                        return i;
                    throw new BadRequestException(_localizer["FieldExpectsIntegerValue", field.Name]);
                case var dt when dt.StartsWith("DECIMAL"):
                    if (decimal.TryParse(stringValue.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var d))
                        return TruncateDecimal(d, 2);
                    throw new BadRequestException(_localizer["FieldExpectsDecimalValue", field.Name]);
                case "VARCHAR(1000)":
                case "TEXT":
                    return stringValue.Trim();
                case "BOOLEAN":
                    if (bool.TryParse(stringValue, out var b)) return b;
                    throw new BadRequestException(_localizer["FieldExpectsBooleanValue", field.Name]);
                default:
                    // In the string branch an unlisted type raises BadRequestException.
                    throw new BadRequestException(_localizer["UnsupportedFieldDataType", field.DataType, field.Name]);
            }
        }

        // Typed decimals are truncated like parsed ones; every other typed value (int, bool and so
        // on) is returned unchanged without checking it against the field's type.
        if (value is decimal dec) return TruncateDecimal(dec, 2);

        return value;
    }

    /// <summary>
    /// Turns a field's default value into SQL literal text, keyed on the simple type name rather
    /// than the mapped database type; a null or blank default yields null, meaning no default.
    /// Integers are parsed as long and rewritten invariantly, so "+007" becomes "7"; decimals use
    /// NumberStyles.Float, so "1e2" becomes "100". Any parse failure raises BadRequestException,
    /// and an unknown simple type raises NotSupportedException.
    /// </summary>
    private string ConvertDefaultValue(string simpleType, string defaultValue)
    {
        if (string.IsNullOrWhiteSpace(defaultValue)) return null;

        var dataType = simpleType;

        switch (dataType.ToLower())
        {
            case "text":
            case "link":
            case "icon":
            case "list":
                // The table builder writes the text as a quoted literal.
                return defaultValue;
            case "integer":
                return long.TryParse(defaultValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integerDefault)
                    ? integerDefault.ToString(CultureInfo.InvariantCulture)
                    : throw new BadRequestException(_localizer["InvalidDefaultValue", defaultValue, simpleType]);
            case "decimal":
                return decimal.TryParse(defaultValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var decimalDefault)
                    ? decimalDefault.ToString(CultureInfo.InvariantCulture)
                    : throw new BadRequestException(_localizer["InvalidDefaultValue", defaultValue, simpleType]);
            case "boolean":
                // Only "true" in any letter case gives TRUE; every other text, including "yes" or
                // "1", gives FALSE rather than an error.
                return defaultValue.ToLower() == "true" ? "TRUE" : "FALSE";
        }

        throw new NotSupportedException(_localizer["UnsupportedSimpleDataType", simpleType]);
    }

    /// <summary>
    /// Scales up by 10^decimalPlaces, drops the fraction toward zero, then scales back: 12.349 with
    /// two places gives 1234.9, then 1234, then 12.34. Values near decimal's limits can overflow in
    /// the multiplication and throw OverflowException.
    /// </summary>
    private static decimal TruncateDecimal(decimal value, int decimalPlaces)
    {
        var factor = (decimal)Math.Pow(10, decimalPlaces);
        return Math.Truncate(value * factor) / factor;
    }

    /// <summary>
    /// Returns one (qualified column, operator, values) tuple per filter, in filter order, instead
    /// of SQL text, leaving placeholder generation to the caller. Each filter loads its own data
    /// set and finds its field by name or alias, ignoring case; a missing field raises
    /// BadRequestException.
    /// </summary>
    private async Task<List<(string ColumnExpression, FilterOperator Operator, IEnumerable<object>
        Values)>> BuildWhereClauseAsync(
            FilterSpecification[] filters,
            QueryContext context,
            CancellationToken cToken)
    {
        var clauses = new List<(string, FilterOperator, IEnumerable<object>)>();

        foreach (var filter in filters)
        {
            // The data set is loaded once per filter, even when several filters share the same
            // DataSetId.
            var filterDataSet = await GetDataSetAsync(filter.DataSetId, cToken);

            var filterField = filterDataSet.Fields.FirstOrDefault(f =>
                f.Name.Equals(filter.FieldName, StringComparison.OrdinalIgnoreCase) ||
                f.Alias.Equals(filter.FieldName, StringComparison.OrdinalIgnoreCase)) ?? throw new BadRequestException(_localizer["FieldNotFoundInDataSetWithId", filter.FieldName, filterDataSet.Name]);

            // Registering here gives a filtered table an alias even if it is not otherwise part of
            // the query; the column part always uses the field's real name, never its alias.
            var filterColumn = _dialect.TryQuoteIdentifier(context.RegisterTableAlias(GetTableNameWithSchema(filterDataSet.Id)))
                        + "."
                        + _dialect.TryQuoteIdentifier(filterField.Name);

            if (filter.Operator is FilterOperator.In or FilterOperator.NotIn)
            {
                // A lone string or a value-type array such as int[] is not IEnumerable<object>,
                // since array covariance only covers reference types, so both are rejected here.
                if (filter.Value is not IEnumerable<object> enumerable)
                    throw new BadRequestException(_localizer["FilterValueMustBeEnumerable", filter.Operator]);

                var array = enumerable as object[] ?? enumerable.ToArray();
                if (array.Length == 0)
                    throw new BadRequestException(_localizer["FilterOperatorRequiresValues", filter.Operator]);

                // This check uses the field's simple type name in lower case, not the mapped
                // database type that ConvertValue uses.
                var normalizedDataTypeReference = filterField.DataType.ToLowerInvariant();
                var isTextFieldReference = normalizedDataTypeReference is "text" or "link" or "list" or "icon";

                // Text-like values are passed through as-is, without the trimming ConvertValue
                // would apply; JSON nulls become DBNull; other strings and JSON values go through
                // ConvertValue; anything else is kept. Example: ["5", "7"] on an integer field
                // becomes [5, 7].
                var convertedValues = array
                    .Select(value => value switch
                    {         
                        string str when isTextFieldReference => (object)str,
                        string => ConvertValue(filterField, value),
                        JsonElement je => je.ValueKind switch
                        {
                            JsonValueKind.String when isTextFieldReference => je.GetString(),
                            JsonValueKind.Null => DBNull.Value,
                            _ => ConvertValue(filterField, value)
                        },
                        _ => value
                    })
                    .ToArray();

                clauses.Add((filterColumn, filter.Operator, convertedValues));
            }
            else
            {
                // Every other operator carries exactly one value, wrapped in a one-element array
                // so all tuples share the same shape.
                var processedValue =
                    ProcessValueForOperator(filter.Operator, filter.Value, filterField);
                clauses.Add((filterColumn, filter.Operator, new[] { processedValue }));
            }
        }

        return clauses;
    }

    private object ProcessValueForOperator(FilterOperator filterOperator, object value, DataSetField field)
    {
        // Сначала приводим значение к нужному типу (decimal и т.п.)
        var converted = ConvertValue(field, value);

        // Because conversion happens first, a decimal filter such as 102.256 is already truncated
        // to 102.25, so NumberContains searches for "%102.25%".
        return filterOperator switch
        {
            // Для Like — оборачиваем шаблон в '%'
            FilterOperator.Like or FilterOperator.NotLike =>
                ToContainsPattern(converted),

            // Для числовых Contains — делаем LIKE по строковому представлению
            FilterOperator.NumberContains or FilterOperator.NumberNotContains =>
                converted switch
                {
                    decimal d => ToContainsPattern(d.ToString(CultureInfo.InvariantCulture)),
                    int i => ToContainsPattern(i.ToString(CultureInfo.InvariantCulture)),
                    _ => ToContainsPattern(converted)
                },

            // Остальные операторы — возвращаем как есть (но с уже приведённым типом)
            _ => converted
        };
    }
        
    /// <summary>
    /// Превращает строку типа "102.20" в "%102.20%", экранируя спецсимволы LIKE
    /// Поддерживает decimal, int и любой тип, у которого вызывается ToString()
    /// </summary>
    private static string ToContainsPattern(object value) => 
        $"%{value?.ToString()?.EscapeLikePattern()}%";

    /// <summary>
    /// Loads all dataSets needed for JOINs.
    /// </summary>
    /// <param name="joins">The join specifications.</param>
    /// <returns>A list of joined dataSets.</returns>
    private async Task<List<DataSet>> LoadJoinDataSetsAsync(JoinSpecification[] joins, CancellationToken cToken)
    {
        // A null or empty join list returns an empty list without touching the database.
        if (joins == null || joins.Length == 0)
            return [];

        var joinDataSetIds = joins.Select(x => x.JoinDataSetId).ToArray();
        // All joined data sets are fetched in one batch query.
        var joinsDataSets = await _unitOfWork.DataSets.GetByIdsAsync(joinDataSetIds, cToken);
        // The result follows the joins' order with one entry per join, so a data set joined twice
        // appears twice; any ID the batch did not return raises NotFoundException.
        return joins.Select(join =>
        {
            var joinDataSet = joinsDataSets.FirstOrDefault(v => v.Id == join.JoinDataSetId) ?? throw new NotFoundException(_localizer["JoinDatasetNotFound", join.JoinDataSetId]);

            return joinDataSet;
        }).ToList();
    }
    /// <summary>
    /// Produces one select-list entry per field, base data set first and then each joined data set
    /// in order. Decimal columns are always wrapped to strip trailing zeros, text columns are
    /// trimmed only when isWithTrim is set. With withAlias, base fields use BuildField() and joined
    /// fields BuildField(true), optionally routed through columnAliases.Register; without it, only
    /// wrapped expressions are re-aliased to the field name, so plain entries end with a trailing
    /// space.
    /// </summary>
    private List<string> BuildSelectFields(DataSet baseDataSet, 
        IEnumerable<DataSet> joinDataSets, 
        QueryContext context, 
        bool withAlias = true, bool isWithTrim=false, 
        ColumnAliasMap columnAliases = null)
    {
        var fields = new List<string>();

        fields.AddRange(
            baseDataSet.Fields.Select(f =>
            {
                // The base table's alias is looked up, not registered, unlike the joined tables
                // below.
                var tableName = _dialect.TryQuoteIdentifier(context.GetTableAlias(GetTableNameWithSchema(baseDataSet.Id)));
                var columnExpression = tableName + "." + _dialect.QuoteIdentifier(f.Name);

                var sqlExpression = columnExpression;
                if (isWithTrim && IsStringField(f))
                {
                    sqlExpression = GetTrimExpression(columnExpression);
                }
                else if (IsDecimalField(f))
                {
                    sqlExpression = GetTrimTrailingZerosExpression(columnExpression);
                }

                var alias = withAlias
                    ? $"AS {_dialect.QuoteIdentifier(columnAliases?.Register(f.BuildField()) ?? f.BuildField())}"
                    : sqlExpression != columnExpression
                        ? $"AS {_dialect.QuoteIdentifier(f.Name)}"
                        : "";

                return $"{sqlExpression} {alias}";
            }));

        foreach (var joinDataSet in joinDataSets)
        {
            // Each joined table gets its alias registered once, before its fields are listed.
            var tableName = _dialect.TryQuoteIdentifier(context.RegisterTableAlias(GetTableNameWithSchema(joinDataSet.Id)));
            foreach (var f in joinDataSet.Fields)
            {
                var columnExpression = tableName + "." + _dialect.QuoteIdentifier(f.Name);

                var sqlExpression = columnExpression;
                if (isWithTrim && IsStringField(f))
                {
                    sqlExpression = GetTrimExpression(columnExpression);
                }
                else if (IsDecimalField(f))
                {
                    sqlExpression = GetTrimTrailingZerosExpression(columnExpression);
                }

                var alias = withAlias
                    ? $"AS {_dialect.QuoteIdentifier(columnAliases?.Register(f.BuildField(true)) ?? f.BuildField(true))}"
                    : sqlExpression != columnExpression
                        ? $"AS {_dialect.QuoteIdentifier(f.Name)}"
                        : "";

                fields.Add($"{sqlExpression} {alias}");
            }
        }

        return fields;
    }

    /// <summary>
    /// Matches only the exact lower-case "text"; "link", "list", "icon" and any other letter case
    /// are not trimmed, and a null field gives false.
    /// </summary>
    private static bool IsStringField(DataSetField field)
    {
        var dataType = field?.DataType;
        if (string.IsNullOrWhiteSpace(dataType))
            return false;

        return dataType == "text";
    }

    /// <summary>
    /// Matches only the exact lower-case "decimal", so other spellings keep their raw column
    /// expression.
    /// </summary>
    private static bool IsDecimalField(DataSetField field)
    {
        var dataType = field?.DataType;
        if (string.IsNullOrWhiteSpace(dataType))
            return false;

        return dataType == "decimal";
    }

    private string GetTrimExpression(string qualifiedColumn)
    {
        return $"TRIM({qualifiedColumn})";
    }

    private string GetTrimTrailingZerosExpression(string qualifiedColumn)
    {
        // Casts to text, strips trailing zeros and then a trailing dot, and casts back: 12.50
        // becomes '12.50', then '12.5', then 12.5.
        return $"TRIM(TRAILING '.' FROM TRIM(TRAILING '0' FROM {qualifiedColumn}::TEXT))::DECIMAL";
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="TableManagementService"/> class.
    /// </summary>
    /// <param name="unitOfWork">Unit of Work instance for data access.</param>
    /// <param name="dataTypeMapper">Maps generic data types to database-specific types.</param>
    /// <param name="logger">Logger instance for logging operations.</param>
    /// <param name="sqlDatabaseService">Database connection factory for SQL operations.</param>
    /// <param name="localizer">Localizer for exceptions and messages.</param>
    /// <param name="dialect"> SQL dialect for generating database-specific SQL statements</param>
    /// <param name="databaseContext">Database context for querying version info</param>
    /// <param name="branchResolver">Service for resolving the latest table version within a branch</param>
    /// <param name="mapRepository">Repository for loading map aggregates and resolving active map versions</param>
    /// <param name="hotLayerStore">Optional in-memory hot layer store for versioned row access (may be null)</param>
    public TableManagementService(IUnitOfWork unitOfWork, ISqlDatabaseService sqlDatabaseService,
        IStringLocalizer<SharedResource> localizer, ILogger<TableManagementService> logger, ISqlDialect dialect, IDataTypeMapper dataTypeMapper, PSDatabaseContext databaseContext, IBranchResolverService branchResolver, IAggregateRepository<MapAggregate> mapRepository, IHotLayerStore hotLayerStore = null)
    {
        _unitOfWork = unitOfWork;
        _sqlDatabaseService = sqlDatabaseService;
        _localizer = localizer;
        _logger = logger;
        _dialect = dialect;
        _dataTypeMapper = dataTypeMapper;
        _databaseContext = databaseContext;
        _branchResolver = branchResolver;
        _mapRepository = mapRepository;
        // The hot layer store is optional and stays null when none is supplied.
        _hotLayerStore = hotLayerStore;
    }

    /// <summary>
    /// Initializes required system schemas for both data sets and catalogs.
    /// Must be called once on application startup.
    /// </summary>
    /// <param name="cToken">Cancellation token for async operations.</param>
    public async Task InitializeAsync(CancellationToken cToken = default)
    {
        // Creates the schemas for the OrgStructure and Catalog data set types, in that order; no
        // other types are prepared here.
        await EnsureSchemaExists(DataSetType.OrgStructure, cToken);
        await EnsureSchemaExists(DataSetType.Catalog, cToken);
    }

    /// <summary>
    /// Creates a database table corresponding to the given dataSet definition.
    /// </summary>
    /// <param name="dataSet">The dataSet schema definition.</param>
    /// <param name="dataSetType">The type of dataSet (Catalog, Recipe, etc.).</param>
    /// <param name="cToken">Cancellation token for async operations.</param>
    public async Task CreateTableAsync(DataSet dataSet, DataSetType dataSetType, CancellationToken cToken)
    {
        // The schema is chosen before the null check, and the table is named "dataset_" plus the
        // data set ID inside that schema.
        SetSchemaName(dataSetType);
        ArgumentNullException.ThrowIfNull(dataSet);

        var table = new CreateTableQueryBuilder(_dialect)
            .WithTableName(_dialect.QuoteIdentifier(_schemaName) + "." + _dialect.QuoteIdentifier("dataset_" + dataSet.Id));

        var primaryKeyFields = new List<string>();
        foreach (var field in dataSet.Fields)
        {
            var sqlType = _dataTypeMapper.MapToDatabaseType(field.DataType);

            // The default is converted from the simple type, so a bad default throws while the
            // statement is still being built and no SQL runs.
            var defaultValue = ConvertDefaultValue(field.DataType, field.DefaultValue);

            table.AddColumn(field.Name, sqlType, field.IsRequired, field.IsUnique, defaultValue);

            // All primary key fields form one composite key in field order; with none, no primary
            // key constraint is added.
            if (field.IsPrimaryKey) primaryKeyFields.Add(field.Name);
        }

        var tableName = GetTableName(dataSet.Id);
        if (primaryKeyFields.Count > 0)
        {
            var pkName = SqlBuilderHelper.GenerateConstraintName("PK", tableName);
            table.AddPrimaryKeyConstraint(pkName, primaryKeyFields.ToArray());
        }

        var createSql = table.Build();
        var parameters = table.GetParameters();
        // The builder's parameters are sent along with the statement, in a single call.
        await _sqlDatabaseService.ExecuteNonQueryAsync(createSql, cToken, parameters);
    }

    /// <summary>
    /// Updates the structure of an existing table by adding, modifying, or removing columns.
    /// </summary>
    /// <param name="tableChanges">The changes to apply to the table structure.</param>
    /// <param name="dataSetId">The identifier of the table (dataSet) to update.</param>
    /// <param name="dataSetType">The type of the dataSet being updated.</param>
    /// <param name="cToken">Cancellation token.</param>
    /// <returns>Task representing the asynchronous operation.</returns>
    public async Task UpdateTableAsync(TableChangesDto tableChanges, Guid dataSetId, DataSetType dataSetType,
        CancellationToken cToken)
    {
        SetSchemaName(dataSetType);
        ArgumentNullException.ThrowIfNull(tableChanges);

        // Changes are applied in a fixed order, each awaited in turn: removals, a rename pass over
        // the updated fields, per-field updates, then additions.
        foreach (var fieldToRemove in tableChanges.FieldsToRemove) await RemoveColumnAsync(dataSetId, fieldToRemove.Name, cToken);

        await RenameColumnsSafelyAsync(dataSetId, tableChanges.FieldsToUpdate, cToken);

        foreach (var fieldToUpdate in tableChanges.FieldsToUpdate) await UpdateColumnAsync(dataSetId, fieldToUpdate, cToken);

        foreach (var fieldToAdd in tableChanges.FieldsToAdd) await AddColumnAsync(dataSetId, fieldToAdd, cToken);

        // The dataSetId is what is logged as the table name.
        _logger.LogInformation("Структура таблицы \"{TableName}\" успешно обновлена.", dataSetId);
    }

    /// <summary>
    /// Updates rows in the specified table with the given data.
    /// </summary>
    /// <param name="dataSetId">Table identifier</param>
    /// <param name="rowsData">Collection of rows to update. Each row is a dictionary of column-value pairs.</param>
    /// <param name="dataSetType">Type of the DataSet (Catalog, Recipe, etc.)</param>
    /// <param name="oldPrimaryKeys">Previous primary key values identifying the rows to update.</param>
    /// <param name="cToken">Cancellation token for async operations</param>
    public async Task UpdateRowsAsync(
        Guid dataSetId,
        List<Dictionary<string, object>> rowsData,
        DataSetType dataSetType,
        List<Dictionary<string, string>> oldPrimaryKeys,
        CancellationToken cToken)
    {
        // rowsData.Count is read before the try block, so a null list fails there without the
        // error log below.
        SetSchemaName(dataSetType);
        _logger.LogInformation("Обновление {RowCount} строк в DataSet с ID: {DataSetId}", rowsData.Count, dataSetId);

        try
        {
            // All rows go into one bulk UPDATE, with oldPrimaryKeys identifying the rows to
            // change.
            var (sql, parameters) = await BuildBulkUpdateSqlAsync(dataSetId, rowsData, oldPrimaryKeys, cToken);

            await _sqlDatabaseService.ExecuteNonQueryAsync(sql, cToken, [.. parameters]);

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при обновлении строк в DataSet с ID: {DataSetId}", dataSetId);
            // Errors are logged and rethrown with throw; so the caller sees the original exception
            // and stack trace.
            throw;
        }

        _logger.LogInformation("Обновление строк в DataSet с ID: {DataSetId} завершено успешно", dataSetId);
    }

    /// <summary>
    /// Deletes specific rows from a dataSet.
    /// </summary>
    /// <param name="dataSetId">The ID of the dataSet to delete rows from.</param>
    /// <param name="recordIds">The list of row IDs to delete.</param>
    /// <param name="dataSetType">The type of the dataSet (Catalog, Recipe, etc.).</param>
    /// <param name="cToken">Cancellation token.</param>
    public async Task DeleteRowsAsync(Guid dataSetId, List<string> recordIds, DataSetType dataSetType, CancellationToken cToken)
    {
        // recordIds.Count is read before the try block, so a null list fails before the error log.
        SetSchemaName(dataSetType);
        _logger.LogInformation("Удаление {RowCount} строк из DataSet с ID: {DataSetId}", recordIds.Count, dataSetId);
        try
        {
            // The given record IDs are deleted through one bulk DELETE statement.
            var (sql, parameters) = await BuildBulkDeleteSqlAsync(dataSetId, recordIds, cToken);
            await _sqlDatabaseService.ExecuteNonQueryAsync(sql, cToken, [.. parameters]);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при удалении строк из DataSet с ID: {DataSetId}", dataSetId);
            throw;
        }

        _logger.LogInformation("Удаление строк из DataSet с ID: {DataSetId} завершено успешно", dataSetId);
    }

    /// <summary>
    /// Deletes all rows from a dataSet.
    /// </summary>
    /// <param name="dataSetId">The ID of the dataSet to delete all rows from.</param>
    /// <param name="dataSetType">The type of the dataSet (Catalog, Recipe, etc.).</param>
    /// <param name="cToken">Cancellation token.</param>
    public async Task DeleteAllRowsAsync(Guid dataSetId, DataSetType dataSetType, CancellationToken cToken)
    {
        SetSchemaName(dataSetType);
        _logger.LogInformation("Удаление всех строк из DataSet с ID: {DataSetId}", dataSetId);
        try
        {
            // recordIds is omitted and left at its default, making this the all-rows counterpart
            // of DeleteRowsAsync with the same logging and rethrow pattern.
            var (sql, parameters) = await BuildBulkDeleteSqlAsync(dataSetId, cToken: cToken);
            await _sqlDatabaseService.ExecuteNonQueryAsync(sql, cToken, [.. parameters]);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при удалении строк из DataSet с ID: {DataSetId}", dataSetId);
            throw;
        }

        _logger.LogInformation("Удаление строк из DataSet с ID: {DataSetId} завершено успешно", dataSetId);
    }
}

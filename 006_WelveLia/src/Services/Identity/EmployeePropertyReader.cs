/*
 * Reads employee attributes stored as columns of per-DataSet tables in PostgreSQL. Each public
 * lookup first calls ResolveByPropertyNameAsync, which maps a property name to a DataSet id, a
 * primary-key column and a value column. It then builds SQL from quoted identifiers with Npgsql
 * parameters and runs it through ISqlDatabaseService. The returned rows become strings keyed by
 * the primary key cast to text. The two summary methods layer over the single and batch readers
 * using the fixed names FullName, Email, Position and Department. Nothing is cached, so each call
 * re-reads the configuration.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using WelveLia.Application.Identity;
using WelveLia.Application.Identity.Models;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Infrastructure.Persistence.Builders;
using WelveLia.Infrastructure.Persistence.Configuration;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Extensions;

namespace WelveLia.Services.Identity;

/// <summary>
/// Реализация — резолвит <see cref="PropertyTemplate"/> на лету и собирает
/// динамический SQL против таблицы-данных DataSet. Кэширование резолва не делаем
/// — конфигурация может меняться через UI.
/// </summary>
public sealed class EmployeePropertyReader : IEmployeePropertyReader
{
    /// <summary>
    /// EF context used only to read PropertyTemplates and their DataSet binding during resolution.
    /// </summary>
    private readonly PSDatabaseContext _psDatabaseContext;
    /// <summary>
    /// Supplies the DataSet definition whose Fields give the primary-key and value column names.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    private readonly ISqlDatabaseService _sqlDatabaseService;
    private readonly ISqlDialect _dialect;
    private readonly ILogger<EmployeePropertyReader> _logger;

    public EmployeePropertyReader(
        PSDatabaseContext psDatabaseContext,
        IUnitOfWork unitOfWork,
        ISqlDatabaseService sqlDatabaseService,
        ISqlDialect dialect,
        ILogger<EmployeePropertyReader> logger)
    {
        _psDatabaseContext = psDatabaseContext;
        _unitOfWork = unitOfWork;
        _sqlDatabaseService = sqlDatabaseService;
        _dialect = dialect;
        _logger = logger;
    }

    /// <summary>
    /// Returns the property's value for one row, or null when the id is blank, the property cannot
    /// be resolved, no row matches, or the column holds null.
    /// </summary>
    public async Task<string?> GetPropertyValueAsync(
        string employeeRowId,
        string propertyName,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(employeeRowId))
        {
            return null;
        }

        var resolved = await ResolveByPropertyNameAsync(propertyName, cancellationToken);
        if (resolved == null)
        {
            return null;
        }

        // The table, key column and value column all come from the resolved configuration, so
        // different property names can hit different tables.
        var tableName = BuildTableName(resolved.DataSetId);
        // Comparing the key cast to text lets callers pass string ids whatever the key's SQL type;
        // for example an integer key 42 matches the id "42".
        var sql =
            $"SELECT {_dialect.QuoteIdentifier(resolved.PropertyColumn)} " +
            $"FROM {tableName} " +
            $"WHERE ({_dialect.QuoteIdentifier(resolved.PrimaryKeyColumn)})::text = @rowId " +
            $"LIMIT 1";

        DbParameter[] parameters =
        [
            new NpgsqlParameter("rowId", NpgsqlTypes.NpgsqlDbType.Text) { Value = employeeRowId }
        ];

        var rows = await _sqlDatabaseService.ExecuteQueryAsync(sql, cancellationToken, parameters);
        var first = rows.FirstOrDefault();
        // The row is read by the raw column name, while the SQL used the quoted form of that name.
        return first?[resolved.PropertyColumn]?.ToString();
    }

    /// <summary>
    /// Returns a map from row id to value containing only ids that matched a row. A matched row
    /// whose column is null still gets an entry, holding null.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> GetPropertyValuesBatchAsync(
        IReadOnlyCollection<string> employeeRowIds,
        string propertyName,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, string>();
        // Blank ids are dropped and duplicates removed before the query, so ["a", "a", " "] sends
        // a one-element array.
        var rowIds = employeeRowIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
        if (rowIds.Count == 0)
        {
            return result;
        }

        var resolved = await ResolveByPropertyNameAsync(propertyName, cancellationToken);
        if (resolved == null)
        {
            return result;
        }

        var tableName = BuildTableName(resolved.DataSetId);
        var pkColumn = _dialect.QuoteIdentifier(resolved.PrimaryKeyColumn);
        // The key is aliased "__pk" so each row can be paired with its id, since one query answers
        // many ids through ANY(@rowIds).
        var propertyColumn = _dialect.QuoteIdentifier(resolved.PropertyColumn);

        // Batch через ANY(@rowIds) — массив параметров Npgsql умеет естественно.
        var sql =
            $"SELECT ({pkColumn})::text AS \"__pk\", {propertyColumn} " +
            $"FROM {tableName} " +
            $"WHERE ({pkColumn})::text = ANY(@rowIds)";

        DbParameter[] parameters =
        [
            new NpgsqlParameter("rowIds", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Text)
            { Value = rowIds.ToArray() }
        ];

        var rows = await _sqlDatabaseService.ExecuteQueryAsync(sql, cancellationToken, parameters);
        foreach (var row in rows)
        {
            var pkValue = row["__pk"]?.ToString();
            if (pkValue is not null)
            {
                // If several rows share the same key text, the last one read wins.
                result[pkValue] = row[resolved.PropertyColumn]?.ToString();
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the ids of every row whose value equals propertyValue after trimming and
    /// lower-casing on both sides, in whatever order the database yields.
    /// </summary>
    public async Task<IReadOnlyList<string>> FindEmployeesByPropertyAsync(
        string propertyName,
        string propertyValue,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(propertyValue))
        {
            return Array.Empty<string>();
        }

        var resolved = await ResolveByPropertyNameAsync(propertyName, cancellationToken);
        if (resolved == null)
        {
            return Array.Empty<string>();
        }

        var tableName = BuildTableName(resolved.DataSetId);
        var pkColumn = _dialect.QuoteIdentifier(resolved.PrimaryKeyColumn);
        var propertyColumn = _dialect.QuoteIdentifier(resolved.PropertyColumn);
        var sql =
            $"SELECT ({pkColumn})::text AS \"__pk\" " +
            $"FROM {tableName} " +
            $"WHERE LOWER(TRIM(({propertyColumn})::text)) = LOWER(TRIM(@value))";

        DbParameter[] parameters =
        [
            new NpgsqlParameter("value", NpgsqlTypes.NpgsqlDbType.Text) { Value = propertyValue }
        ];

        var rows = await _sqlDatabaseService.ExecuteQueryAsync(sql, cancellationToken, parameters);
        return rows
            .Select(row => row["__pk"]?.ToString())
            .Where(pk => !string.IsNullOrWhiteSpace(pk))
            .Select(pk => pk!)
            .ToList();
    }

    /// <summary>
    /// Returns, for each normalised value that matched at least one row, the list of matching row
    /// ids. Values with no match get no key.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<string>>> FindEmployeesByPropertyValuesBatchAsync(
        string propertyName,
        IReadOnlyCollection<string> propertyValues,
        CancellationToken cancellationToken)
    {
        // Values are trimmed and lower-cased before being sent so they compare equal to the
        // LOWER(TRIM(...)) column expression in the WHERE clause.
        var values = propertyValues
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim().ToLowerInvariant())
            .Distinct()
            .ToList();
        // Keys come back in the database's normalised form; the case-insensitive comparer also
        // lets callers look them up in their original casing, though not with surrounding spaces.
        var result = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        if (values.Count == 0)
        {
            return result;
        }

        var resolved = await ResolveByPropertyNameAsync(propertyName, cancellationToken);
        if (resolved == null)
        {
            return result;
        }

        var tableName = BuildTableName(resolved.DataSetId);
        var pkColumn = _dialect.QuoteIdentifier(resolved.PrimaryKeyColumn);
        var propertyColumn = _dialect.QuoteIdentifier(resolved.PropertyColumn);
        // "__value" returns the same normalised expression the filter uses, so each row can be
        // grouped under the value it matched.
        var sql =
            $"SELECT LOWER(TRIM(({propertyColumn})::text)) AS \"__value\", " +
            $"({pkColumn})::text AS \"__pk\" " +
            $"FROM {tableName} " +
            $"WHERE LOWER(TRIM(({propertyColumn})::text)) = ANY(@values)";

        DbParameter[] parameters =
        [
            new NpgsqlParameter("values", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Text)
            { Value = values.ToArray() }
        ];

        var rows = await _sqlDatabaseService.ExecuteQueryAsync(sql, cancellationToken, parameters);
        // Rows with a null value or key are skipped; the others are appended in row order under
        // their value.
        var grouped = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            var value = row["__value"]?.ToString();
            var pk = row["__pk"]?.ToString();
            if (value is null || pk is null) continue;
            if (!grouped.TryGetValue(value, out var list))
            {
                list = [];
                grouped[value] = list;
            }
            list.Add(pk);
        }

        // The lists are copied into the result with the same comparer so the declared read-only
        // dictionary type is satisfied.
        foreach (var (value, list) in grouped)
        {
            result[value] = list;
        }

        return result;
    }

    /// <summary>
    /// Checks existence only in the table bound to FullName. False if that property cannot be
    /// resolved, the id is blank, or no row has that key text.
    /// </summary>
    public async Task<bool> EmployeeRowIdExistsAsync(string employeeRowId, CancellationToken cancellationToken)
    {
        // The employee DataSet is the one the FullName property is bound to.
        var resolved = await ResolveByPropertyNameAsync("FullName", cancellationToken);
        if (resolved == null || string.IsNullOrWhiteSpace(employeeRowId))
        {
            return false;
        }

        // SELECT 1 with LIMIT 1 stops at the first match; only whether any row came back matters.
        var sql =
            $"SELECT 1 FROM {BuildTableName(resolved.DataSetId)} " +
            $"WHERE ({_dialect.QuoteIdentifier(resolved.PrimaryKeyColumn)})::text = @rowId LIMIT 1";
        var rows = await _sqlDatabaseService.ExecuteQueryAsync(sql, cancellationToken,
            [new NpgsqlParameter("rowId", NpgsqlTypes.NpgsqlDbType.Text) { Value = employeeRowId }]);
        return rows.Any();
    }

    /// <summary>
    /// Builds one summary from two single-row lookups, each resolving its property separately.
    /// Position and Department are left null here, unlike the batch variant.
    /// </summary>
    public async Task<EmployeeSummary?> GetSummaryAsync(string employeeRowId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(employeeRowId))
        {
            return null;
        }

        // FullName is read before Email, so a summary needs at least one of the two; a blank id
        // has already returned null.
        var fullName = await GetPropertyValueAsync(employeeRowId, "FullName", cancellationToken);
        var email = await GetPropertyValueAsync(employeeRowId, "Email", cancellationToken);

        // Нет ни ФИО, ни Email — считаем summary недоступным.
        if (fullName is null && email is null)
        {
            return null;
        }

        return new EmployeeSummary(
            EmployeeRowId: employeeRowId,
            DisplayName: fullName ?? employeeRowId, // показываем rowId если ФИО не смогли получить
            Email: email,
            Position: null,
            Department: null);
    }

    /// <summary>
    /// Returns summaries keyed by row id, and only for ids with at least one non-null property
    /// among the four.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, EmployeeSummary>> GetSummariesBatchAsync(
        IReadOnlyCollection<string> employeeRowIds,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, EmployeeSummary>();
        var rowIds = employeeRowIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
        if (rowIds.Count == 0)
        {
            return result;
        }

        // Последовательные запросы по одному property — простой батч, без JOIN.
        var fullNames = await GetPropertyValuesBatchAsync(rowIds, "FullName", cancellationToken);
        // Each property may resolve to its own DataSet, so an id only gets a value where it
        // matches that table's key text.
        var emails = await GetPropertyValuesBatchAsync(rowIds, "Email", cancellationToken);
        var positions = await GetPropertyValuesBatchAsync(rowIds, "Position", cancellationToken);
        var departments = await GetPropertyValuesBatchAsync(rowIds, "Department", cancellationToken);

        // TryGetValue leaves the variable null both when the id is missing and when its stored
        // value was null, so the check below treats the two alike.
        foreach (var rowId in rowIds)
        {
            // Summary существует, только если у Employee есть хотя бы одно непустое свойство.
            fullNames.TryGetValue(rowId, out var fullName);
            emails.TryGetValue(rowId, out var email);
            positions.TryGetValue(rowId, out var position);
            departments.TryGetValue(rowId, out var department);
            if (fullName == null && email == null && position == null && department == null)
            {
                continue;
            }

            result[rowId] = new EmployeeSummary(
                EmployeeRowId: rowId,
                DisplayName: fullName ?? rowId,
                Email: email,
                Position: position,
                Department: department);
        }

        return result;
    }

    /// <summary>
    /// Returns up to limit ids whose value contains term as a case-insensitive substring, ordered
    /// by value and then id.
    /// </summary>
    public async Task<IReadOnlyList<string>> SearchEmployeeRowIdsByPropertyAsync(
        string propertyName,
        string term,
        int limit,
        CancellationToken cancellationToken)
    {
        // A blank term or a non-positive limit returns an empty list without touching the
        // database.
        if (string.IsNullOrWhiteSpace(term) || limit <= 0)
        {
            return [];
        }

        var resolved = await ResolveByPropertyNameAsync(propertyName, cancellationToken);
        if (resolved == null)
        {
            return [];
        }

        var tableName = BuildTableName(resolved.DataSetId);
        var pkColumn = _dialect.QuoteIdentifier(resolved.PrimaryKeyColumn);
        var propertyColumn = _dialect.QuoteIdentifier(resolved.PropertyColumn);

        // ILIKE — PostgreSQL case-insensitive сравнение; LIMIT защищает от перегрузки.
        var pattern = "%" + term.Trim().EscapeLikePattern() + "%";
        // The ESCAPE clause makes backslash the escape character, matching the escaping applied to
        // the term. The surrounding % wildcards give a contains-match, so the trimmed term "ann"
        // becomes a pattern wrapped as "%ann%".
        var sql =
            $"SELECT ({pkColumn})::text AS \"__pk\" " +
            $"FROM {tableName} " +
            $"WHERE ({propertyColumn})::text ILIKE @term ESCAPE '\\' " +
            $"ORDER BY ({propertyColumn})::text, ({pkColumn})::text " +
            $"LIMIT @limit";

        // The limit is passed as an integer parameter rather than formatted into the SQL.
        DbParameter[] parameters =
        [
            new NpgsqlParameter("term", NpgsqlTypes.NpgsqlDbType.Text) { Value = pattern },
            new NpgsqlParameter("limit", NpgsqlTypes.NpgsqlDbType.Integer) { Value = limit }
        ];

        var rows = await _sqlDatabaseService.ExecuteQueryAsync(sql, cancellationToken, parameters);
        return rows
            .Select(row => row["__pk"]?.ToString())
            .Where(pk => !string.IsNullOrWhiteSpace(pk))
            .Select(pk => pk!)
            .ToList();
    }

    /// <summary>
    /// Резолв PropertyTemplate.Name → (DataSetId, primary-key колонка, additional-колонка).
    /// AsNoTracking — конфигурация читается только для чтения.
    /// </summary>
    private async Task<ResolvedProperty?> ResolveByPropertyNameAsync(string propertyName, CancellationToken cancellationToken)
    {
        // Only templates bound to a DataSet are considered. When several share the name,
        // FirstOrDefault takes one with no defined order.
        var template = await _psDatabaseContext.PropertyTemplates
            .AsNoTracking()
            .Where(item => item.Name == propertyName && item.DataSetPropertyTemplate != null)
            .Select(item => new
            {
                item.Name,
                AdditionalFieldId = item.DataSetPropertyTemplate!.AdditionalFieldId,
                DataSetId = item.DataSetPropertyTemplate.DataSetId
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (template == null)
        {
            _logger.LogDebug("PropertyTemplate '{PropertyName}' не найден или не привязан к DataSet — резолв пропущен", propertyName);
            return null;
        }

        // A binding without an AdditionalFieldId has no value column to read, so resolution stops
        // here.
        if (template.AdditionalFieldId == null)
        {
            _logger.LogDebug("PropertyTemplate '{PropertyName}' не имеет AdditionalField — резолв пропущен", propertyName);
            return null;
        }

        // A missing DataSet returns null without a log entry, unlike the other failure paths.
        var dataSet = await _unitOfWork.DataSets.GetByIdAsync(template.DataSetId, cancellationToken);
        if (dataSet == null)
        {
            return null;
        }

        // The key column is the first field flagged IsPrimaryKey, so with a composite key only
        // that one field is used.
        var pkField = dataSet.Fields.FirstOrDefault(field => field.IsPrimaryKey);
        var propertyField = dataSet.Fields.FirstOrDefault(field => field.Id == template.AdditionalFieldId.Value);
        if (pkField == null || propertyField == null)
        {
            _logger.LogWarning(
                "DataSet {DataSetId}: отсутствует PK или AdditionalField — резолв '{PropertyName}' прерван",
                template.DataSetId, propertyName);
            return null;
        }

        // Column names are returned raw and are quoted at each query site.
        return new ResolvedProperty(
            DataSetId: template.DataSetId,
            PrimaryKeyColumn: pkField.Name,
            PropertyColumn: propertyField.Name);
    }

    /// <summary>
    /// Builds the schema-qualified table name for a DataSet from its id, quoting both parts.
    /// </summary>
    private string BuildTableName(Guid dataSetId)
    {
        // Format "D" gives the hyphenated 36-character form. For example, id
        // 0f8fad5b-d9cb-469f-a165-70867728950e gives dataset_0f8fad5b-d9cb-469f-a165-70867728950e,
        // which needs quoting because of the hyphens.
        var physicalTable = "dataset_" + dataSetId.ToString("D", CultureInfo.InvariantCulture);
        return _dialect.QuoteIdentifier(SchemaNames.DataSets) + "." + _dialect.QuoteIdentifier(physicalTable);
    }

    /// <summary>
    /// Result of resolution: the table's DataSet id and the unquoted key and value column names.
    /// </summary>
    private sealed record ResolvedProperty(Guid DataSetId, string PrimaryKeyColumn, string PropertyColumn);
}

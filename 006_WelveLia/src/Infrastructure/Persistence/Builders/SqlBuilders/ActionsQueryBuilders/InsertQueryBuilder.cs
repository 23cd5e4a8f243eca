using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Base;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Enums;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Exceptions;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Interfaces;
using System.Data.Common;

namespace WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.ActionsQueryBuilders;

/// <summary>
/// Builds an SQL INSERT statement.
/// </summary>
public class InsertQueryBuilder : BaseQueryBuilder, ITableQueryBuilder<InsertQueryBuilder>
{
    /// <summary>
    /// Query execution context containing parameters and dialect information.
    /// </summary>
    private readonly QueryContext _queryContext;
    
    /// <summary>
    /// Table name retrieved from a class with QueryTableAttribute.
    /// </summary>
    private string _tableName = null!;
    
    /// <summary>
    /// Optional SELECT query used instead of VALUES.
    /// </summary>
    private SelectQueryBuilder _query;

    /// <summary>
    /// Specifies the type of SQL query being built.
    /// </summary>
    protected override SqlQueryType SqlQueryType => SqlQueryType.Insert;

    /// <summary>
    /// Column list for the INSERT statement.
    /// </summary>
    private readonly List<string> _columns = new();
    
    /// <summary>
    /// List of inserted rows (value tuples).
    /// </summary>
    private readonly List<string> _rows = new();
    
    /// <summary>
    /// Temporary list of parameter names for a single INSERT row.
    /// </summary>
    private readonly List<string> _paramNames = new();

    /// <summary>
    /// Initializes a new instance of <see cref="InsertQueryBuilder"/>.
    /// </summary>
    /// <param name="sqlDialect">SQL dialect used for building the query.</param>
    /// <param name="queryContext">Optional external query context.</param>
    public InsertQueryBuilder(ISqlDialect sqlDialect, QueryContext queryContext = null) : base(sqlDialect)
    {
        // Passing an existing context lets parameter numbering continue across builders that share
        // it; otherwise numbering starts at zero.
        _queryContext = queryContext ?? new QueryContext(sqlDialect);
    }

    /// <summary>
    /// Sets the table name.
    /// </summary>
    /// <param name="tableName">Table name.</param>
    /// <returns>The current InsertQueryBuilder instance for method chaining.</returns>
    public InsertQueryBuilder WithTableName(string tableName)
    {
        _tableName = tableName;
        return this;
    }
    
    /// <summary>
    /// Sets the name of the table along with an alias.
    /// </summary>
    /// <param name="tableNamem">Table name.</param>
    /// <param name="alias">Optional table alias.</param>
    /// <returns>The current InsertQueryBuilder instance for method chaining.</returns>
    public InsertQueryBuilder WithTableName(string tableNamem, string alias)
    {
        // The alias is attached to the stored name immediately; a null alias leaves the name
        // unchanged.
        _tableName = tableNamem + WithAlias(alias);
        return this;
    }

    /// <summary>
    /// Defines the column list for the INSERT statement.
    /// </summary>
    /// <param name="columns">Array of column names.</param>
    /// <returns>The current InsertQueryBuilder instance for method chaining.</returns>
    public InsertQueryBuilder Columns(string[] columns)
    {
        // Repeated calls append, so columns from several calls are combined in call order.
        _columns.AddRange(columns.Select(v => Dialect.QuoteIdentifier(v)));
        return this;
    }
    
    /// <summary>
    /// Adds a row of values to INSERT.
    /// NULL, string, numeric and DateTime values are FULLY SUPPORTED.
    /// </summary>
    /// <param name="values">Array of values.</param>
    public InsertQueryBuilder Values(object?[] values)
    {
        // The name list is reused for every row; clearing it keeps names from the previous row out
        // of this one.
        _paramNames.Clear();

        foreach (var value in values)
        {
            // Values are numbered after all earlier ones, e.g. with two columns, Values(a, b) then
            // Values(c, d) use indexes 0, 1 and then 2, 3. The row length is not checked against
            // the column count.
            var paramIndex = _queryContext.AddParameter(value);
            var paramName = Dialect.FormatParameterName(paramIndex);
            _paramNames.Add(paramName);
        }

        _rows.Add($"({string.Join(", ", _paramNames)})");
        return this;
    }

    /// <summary>
    /// Uses a SELECT query as the value source for INSERT.
    /// </summary>
    /// <param name="query">Select query builder.</param>
    /// <returns>The current instance for chaining.</returns>
    public InsertQueryBuilder WithSelect(SelectQueryBuilder query)
    {
        // When set, the SELECT replaces the VALUES rows in the output.
        _query = query;
        return this;
    }

    /// <summary>
    /// Returns all parameters added during query construction.
    /// </summary>
    /// <returns>Collection of <see cref="DbParameter"/> used in the query.</returns>
    public override IEnumerable<DbParameter> GetParameters()
    {
        return _queryContext.GetParameters();
    }

    /// <summary>
    /// Generates the final SQL statement.
    /// </summary>
    /// <returns>SQL INSERT string.</returns>
    protected override string GenerateSql()
    {
        if (string.IsNullOrEmpty(_tableName))
        {
            throw new SqlBuilderException("Table name must be specified.");
        }

        if (_columns.Count == 0)
        {
            throw new SqlBuilderException("At least one column must be specified.");
        }

        // Either source is enough: rows, a SELECT, or both.
        if (_rows.Count == 0 && _query == null)
        {
            throw new SqlBuilderException("At least one row of values must be provided.");
        }

        // If rows and a SELECT are both present, only the SELECT is written, while the parameters
        // added for the rows stay in the context.
        return _query == null
            ? $"INSERT INTO {_tableName} ({string.Join(", ", _columns)}) VALUES {string.Join(", ", _rows)};"
            : $"INSERT INTO {_tableName} ({string.Join(", ", _columns)}) {_query.Build()}";
    }
}

/*
 * Builds a PostgreSQL SELECT statement from chained calls that store fragments in lists and
 * fields. GenerateSql then joins them in a fixed order: SELECT, FROM, joins, WHERE, GROUP BY,
 * ORDER BY, LIMIT, OFFSET. Values are registered in a QueryContext that other builders can share,
 * and WHERE conditions go to a WhereBuilder on that same context, so placeholders and values come
 * from one list. The source is either a table name or an inline VALUES list, built by calling
 * FormatValues once per row and then WithValues.
 */
using System.Data.Common;
using WelveLia.Application.Enums.DataSet;
using WelveLia.Application.Specifications.DataSet;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Base;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Enums;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Exceptions;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Helpers;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Interfaces;
using WelveLia.Shared.Helpers;

namespace WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.ActionsQueryBuilders;

public class SelectQueryBuilder : BaseQueryBuilder, ITableQueryBuilder<SelectQueryBuilder>
{
    private readonly WhereBuilder _whereBuilder;
    private readonly QueryContext _queryContext;
    /// <summary>
    /// Holds raw field expressions, which are not quoted. An empty list produces SELECT *.
    /// </summary>
    private readonly List<string> _selectFields = new();
    private readonly List<string> _joins = new();
    private readonly List<string> _orderBy = new();
    /// <summary>
    /// Holds one parenthesized placeholder tuple per FormatValues call.
    /// </summary>
    private readonly List<string> _rows = new();
    /// <summary>
    /// A scratch list that FormatValues clears and reuses for each row.
    /// </summary>
    private readonly List<string> _paramNames = new();
    private string? _groupBy;
    private int? _limit;
    private string? _tableName;
    private int? _offset;

    public SelectQueryBuilder(ISqlDialect dialect, QueryContext? queryContext = null) : base(dialect)
    {
        // Passing an outer context lets this builder share parameter numbering with a WITH builder
        // or other builders.
        _queryContext = queryContext ?? new QueryContext(dialect);
        _whereBuilder = new WhereBuilder(dialect, _queryContext);
    }

    public SelectQueryBuilder Select(params string[] fields)
    {
        _selectFields.AddRange(fields);
        return this;
    }

    protected override SqlQueryType SqlQueryType => SqlQueryType.Select;

    public SelectQueryBuilder WithValues(string[] columns, string alias)
    {
        // Reads _rows at call time, so rows added later are left out. This call replaces any table
        // name set earlier. With two rows and columns a and b, the result is (VALUES row1 , row2),
        // then the alias text, then ("a" , "b").
        _tableName = $"(VALUES {string.Join(" , ", _rows)}) {WithAlias(alias)}({string.Join(" , ", columns.Select(v => Dialect.QuoteIdentifier(v)))})";

        return this;
    }

    public SelectQueryBuilder FormatValues(object[] values)
    {
        // Each row is joined into its own string before being added, so clearing the list here
        // leaves earlier rows intact.
        _paramNames.Clear();
        foreach (var v in values)
        {
            // The value is registered in the shared context, and the returned position becomes the
            // placeholder; position 4 gives "@4".
            var pos = _queryContext.AddParameter(v);
            var paramName = Dialect.FormatParameterName(pos);

            _paramNames.Add(paramName);
        }

        _rows.Add("(" + string.Join(", ", _paramNames) + ")");
        return this;
    }

    public SelectQueryBuilder WithTableName(string tableName)
    {
        _queryContext.RegisterTableAlias(tableName);
        _tableName = tableName ?? "";
        return this;
    }

    public SelectQueryBuilder WithTableName(string tableName, string alias)
    {
        _queryContext.RegisterTableAlias(tableName, alias);
        _tableName = tableName + WithAlias(alias);
        return this;
    }

    public SelectQueryBuilder Join(JoinTypes joinType, string table, string alias, string condition)
    {
        // The table and the condition are inserted verbatim, and only the alias goes through
        // WithAlias.
        _joins.Add($"{GetJoinType(joinType)} JOIN {table}{WithAlias(alias)} ON {condition}");
        return this;
    }

    private string GetJoinType(JoinTypes joinType) => joinType switch
    {
        JoinTypes.Left => "LEFT",
        JoinTypes.Right => "RIGHT",
        JoinTypes.Inner => "INNER",
        JoinTypes.Full => "FULL",
        _ => throw new SqlBuilderException("UnsupportedJoinType")
    };

    public SelectQueryBuilder WhereSimpleConditions(string condition)
    {
        _whereBuilder.AddSimpleConditions(condition);
        return this;
    }

    public SelectQueryBuilder Where(string columnName, FilterOperator filterOperator, object value)
    {
        _whereBuilder.AddCondition(columnName, filterOperator, value);
        return this;
    }

    public SelectQueryBuilder WhereMultiplyValues(string columnName, FilterOperator filterOperator, object[] values)
    {
        _whereBuilder.AddMultipleConditions(columnName, filterOperator, values);
        return this;
    }

    public SelectQueryBuilder WhereWithOutValue(string leftColumn, FilterOperator filterOperator, string rightColumn)
    {
        _whereBuilder.AddConditionWithOutValue(leftColumn, filterOperator, rightColumn);
        return this;
    }

    public SelectQueryBuilder GroupBy(string groupByClause)
    {
        _groupBy = groupByClause;
        return this;
    }

    public SelectQueryBuilder OrderBy(string columnName, bool isAscending = false)
    {
        // Sorting is descending by default. Each call appends a key, so the first call becomes the
        // primary sort. A name already wrapped in double quotes is kept as is.
        _orderBy.Add(Dialect.TryQuoteIdentifier(columnName) + " " + (isAscending ? "ASC" : "DESC"));
        return this;
    }

    public SelectQueryBuilder Limit(int limit)
    {
        // Zero is accepted and produces LIMIT 0.
        if (limit < 0)
            throw new SqlBuilderException("LIMIT cannot be negative.");

        _limit = limit;
        return this;
    }

    public SelectQueryBuilder Offset(int offset)
    {
        if (offset < 0)
            throw new SqlBuilderException("OFFSET cannot be negative.");

        _offset = offset;
        return this;
    }

    public override IEnumerable<DbParameter> GetParameters()
    {
        return _queryContext.GetParameters();
    }

    protected override string GenerateSql()
    {
        // This also fails when neither WithTableName nor WithValues was called.
        if (string.IsNullOrEmpty(_tableName))
            throw new SqlBuilderException("Table name must be specified.");

        using var sb = new ValueTypeStringBuilder();

        var fields = _selectFields.Count > 0 ? string.Join(", ", _selectFields) : "*";
        sb.Append("SELECT " + fields + " FROM " + _tableName);

        if (_joins.Count > 0)
            sb.Append(" " + string.Join(" ", _joins));

        // The WHERE fragment is appended only when the WhereBuilder holds content.
        if (_whereBuilder.Length > 0)
            sb.Append(" " + _whereBuilder.Build());

        if (_groupBy != null)
            sb.Append(" GROUP BY " + _groupBy);

        if (_orderBy.Count > 0)
            sb.Append(" ORDER BY " + string.Join(", ", _orderBy));

        if (_limit.HasValue)
            sb.Append($" LIMIT {_limit.Value}");

        if (_offset.HasValue)
            sb.Append($" OFFSET {_offset.Value}");

        return sb.ToString();
    }
}

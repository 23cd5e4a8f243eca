/*
 * Builds a PostgreSQL UPDATE statement. Set registers each value in the QueryContext and records a
 * column = placeholder assignment, and Where calls go to a WhereBuilder on the same context, so
 * all placeholders share one numbering. GenerateSql needs a table name and at least one Set call.
 * It emits UPDATE table SET assignments, then the WHERE output and a closing semicolon.
 */
using System.Data.Common;
using WelveLia.Application.Specifications.DataSet;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Base;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Enums;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Exceptions;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Helpers;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Interfaces;

namespace WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.ActionsQueryBuilders;

public class UpdateQueryBuilder : BaseQueryBuilder, ITableQueryBuilder<UpdateQueryBuilder>
{
    private readonly WhereBuilder _whereBuilder;
    private readonly QueryContext _queryContext;
    private string? _tableName;

    protected override SqlQueryType SqlQueryType => SqlQueryType.Update;

    private readonly List<string> _setClauses = new();

    public UpdateQueryBuilder(ISqlDialect sqlDialect) : base(sqlDialect)
    {
        // Creates a private context when none is given. The second constructor lets the caller
        // share an existing one.
        _queryContext = new(sqlDialect);
        _whereBuilder = new(sqlDialect, _queryContext);
    }

    public UpdateQueryBuilder(ISqlDialect sqlDialect, QueryContext context) : base(sqlDialect)
    {
        _queryContext = context;
        _whereBuilder = new WhereBuilder(sqlDialect, _queryContext);
    }


    public UpdateQueryBuilder WithTableName(string tableName)
    {
        _tableName = tableName;
        return this;
    }

    public UpdateQueryBuilder WithTableName(string tableName, string alias)
    {
        // Unlike SelectQueryBuilder, neither WithTableName overload here registers the table or
        // alias with the context.
        _tableName = tableName + WithAlias(alias);
        return this;
    }

    public UpdateQueryBuilder Set(string columnName, object value)
    {
        var paramPos = _queryContext.AddParameter(value);
        // Uses the Equal-condition helper to write the assignment text, so a column and position 2
        // give the same form as a WHERE equality on "@2".
        _setClauses.Add(ConditionHelper.CreateCondition(Dialect, columnName, FilterOperator.Equal, paramPos));
        return this;
    }

    public UpdateQueryBuilder Where(string columnName, FilterOperator filterOperator, object value)
    {
        _whereBuilder.AddCondition(columnName, filterOperator, value);
        return this;
    }

    public UpdateQueryBuilder WhereMultiplyValues(string columnName, FilterOperator filterOperator, object[] values)
    {
        _whereBuilder.AddMultipleConditions(columnName, filterOperator, values);
        return this;
    }

    public override IEnumerable<DbParameter> GetParameters()
    {
        return _queryContext.GetParameters();
    }

    protected override string GenerateSql()
    {
        if (string.IsNullOrEmpty(_tableName))
            throw new SqlBuilderException("Table name must be specified.");

        if (_setClauses.Count == 0)
            throw new SqlBuilderException("At least one column must be specified for SET.");

        // Unlike SelectQueryBuilder, this appends the WhereBuilder output without checking its
        // length, and it ends the statement with a semicolon.
        return $"UPDATE {_tableName} SET {string.Join(", ", _setClauses)} {_whereBuilder.Build()};";
    }
}

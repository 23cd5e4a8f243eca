using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Base;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Enums;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Exceptions;
using System.Data.Common;

namespace WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Conditional;

/// <summary>
/// Builds SQL CASE expressions.
/// </summary>
public class CaseBuilder : BaseQueryBuilder
{
    /// <summary>
    /// Query execution context containing parameters and metadata.
    /// </summary>
    private readonly QueryContext _queryContext;

    /// <summary>
    /// SQL expression to be returned in the ELSE branch.
    /// </summary>
    private string _elseResultSql;

    /// <summary>
    /// End column for the case statement
    /// </summary>
    private string _columnName;

    /// <summary>
    /// WHEN-THEN parts of the CASE expression.
    /// </summary>
    private readonly List<string> _caseList = new();

    /// <summary>
    /// The context is shared with the owning query, so CASE parameters are numbered after those
    /// already added, and GetParameters returns the whole shared list.
    /// </summary>
    public CaseBuilder(ISqlDialect dialect, QueryContext queryContext) : base(dialect)
    {
        _queryContext = queryContext;
    }

    /// <summary>
    /// Specifies the query type.
    /// </summary>
    /// <returns>Conditional query type.</returns>
    protected override SqlQueryType SqlQueryType => SqlQueryType.Conditional;

    /// <summary>
    /// Returns all parameters used in the CASE expression.
    /// </summary>
    public override IEnumerable<DbParameter> GetParameters()
    {
        return _queryContext.GetParameters();
    }

    /// <summary>
    /// Sets the ending column name for extended syntax.
    /// </summary>
    /// <param name="columnName">Ending column name.</param>
    public CaseBuilder WithCase(string columnName)
    {
        _columnName = columnName;
        return this;
    }

    /// <summary>
    /// Resets the builder to its initial state.
    /// </summary>
    protected override void Reset()
    {
        // Parameters already added to the shared context are not removed by a reset.
        base.Reset();
        _caseList.Clear();
        _columnName = null;
        _elseResultSql = null;
    }

    /// <summary>
    /// Resets the builder and returns the same instance.
    /// </summary>
    public CaseBuilder ResetCase()
    {
        Reset();
        return this;
    }

    /// <summary>
    /// Adds a WHEN-THEN clause.
    /// </summary>
    /// <param name="whenCondition">SQL condition in the WHEN clause.</param>
    /// <param name="thenResultSql">SQL expression in the THEN clause.</param>
    /// <param name="withFormat">If true, passes the WHEN and THEN values as query parameters.</param>
    public CaseBuilder When(string whenCondition, string thenResultSql, bool withFormat = true)
    {
        // With formatting, both parts become parameters, so the condition is compared as a value;
        // this fits the form set by WithCase, "CASE column WHEN value THEN value". Without
        // formatting, both strings are inserted as raw SQL.
        if (withFormat)
        {
            _caseList.Add("WHEN " + Dialect.FormatParameterName(_queryContext.AddParameter(whenCondition)) + " THEN " +
                          Dialect.FormatParameterName(_queryContext.AddParameter(thenResultSql)));
        }
        else
        {
            _caseList.Add("WHEN " + whenCondition + " THEN " + thenResultSql);
        }

        return this;
    }

    /// <summary>
    /// Sets the ELSE result SQL expression.
    /// </summary>
    /// <param name="elseResultSql">SQL string returned in the ELSE branch.</param>
    public CaseBuilder WithElse(string elseResultSql)
    {
        // The ELSE text is always inserted as raw SQL, never as a parameter.
        _elseResultSql = elseResultSql;
        return this;
    }

    /// <summary>
    /// Builds the final CASE SQL statement.
    /// </summary>
    /// <returns>The generated SQL CASE expression.</returns>
    /// <exception cref="SqlBuilderException">
    /// Thrown if no WHEN clauses were defined.
    /// </exception>
    protected override string GenerateSql()
    {
        if (_caseList.Count == 0)
        {
            throw new SqlBuilderException("At least one case must be specified.");
        }

        // Without WithCase this is the searched form; with neither WithCase nor WithElse it reads
        // "CASE  WHEN cond THEN res  END", where the extra spaces are harmless.
        var elseCaseSql = _elseResultSql == null ? "" : $"ELSE {_elseResultSql}";
        var columnName = _columnName == null ? "" : Dialect.TryQuoteIdentifier(_columnName);
        return $"CASE {columnName} {string.Join(" ", _caseList)} {elseCaseSql} END";
    }
}

/*
 * Builds a WITH query. Each named SelectQueryBuilder is wrapped as name AS ( ... ), the wrapped
 * queries are joined by commas in the order they were added, and MainQuery follows. MainQuery is
 * created on this builder's context. GetParameters returns only that context's values, so CTE
 * builders passed to AddCte contribute values only if they were created on the same context.
 */
using System.Data.Common;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Base;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Enums;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Exceptions;

namespace WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.ActionsQueryBuilders;

public class WithQueryBuilder : BaseQueryBuilder
{
    private readonly QueryContext _context;
    private List<(string cteName, SelectQueryBuilder cteQuery)> _cteQueries = new();

    public WithQueryBuilder(ISqlDialect dialect, QueryContext? context = null) : base(dialect)
    {
        _context = context ?? new QueryContext(dialect);
        MainQuery = new(dialect, _context);
    }

    public WithQueryBuilder AddCte(string cteName, SelectQueryBuilder query)
    {
        _cteQueries.Add((cteName, query));
        return this;
    }

    public SelectQueryBuilder MainQuery { get; init; }

    protected override string GenerateSql()
    {
        // At least one CTE is required, because WITH followed directly by the main query would be
        // invalid SQL.
        if (_cteQueries.Count == 0)
            throw new SqlBuilderException("At least one CTE must be specified for a WITH query.");

        // The CTE name is inserted without quoting.
        var withClauses = _cteQueries.Select(cte => $"{cte.cteName} AS (\n{cte.cteQuery.Build()}\n)");
        var cteClauses = string.Join(",\n", withClauses);

        return $"WITH {cteClauses}\n{MainQuery.Build()}";
    }

    protected override SqlQueryType SqlQueryType => SqlQueryType.With;

    public override IEnumerable<DbParameter> GetParameters()
    {
        return _context.GetParameters();
    }
}

/*
 * Builds a WITH RECURSIVE statement. The named CTE is AnchorQuery UNION ALL RecursiveQuery. Any
 * extra CTEs follow after a comma, and EndSampleQuery is the final statement reading from them.
 * All three built-in queries are created on the same context, so GetParameters returns their
 * values together in the order they were registered.
 */
using System.Data.Common;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Base;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Enums;

namespace WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.ActionsQueryBuilders;

public class WithRecursiveQueryBuilder : BaseQueryBuilder
{
    private readonly QueryContext _context;
    private string? _cteName;
    private List<(string cteName, IEnumerable<SelectQueryBuilder> cteQuery)> _cteQueries = new();

    public WithRecursiveQueryBuilder(ISqlDialect dialect, QueryContext? context = null) : base(dialect)
    {
        _context = context ?? new QueryContext(dialect);
        AnchorQuery = new(dialect, _context);
        EndSampleQuery = new(dialect, _context);
        RecursiveQuery = new(dialect, _context);
    }

    public WithRecursiveQueryBuilder WithCteName(string cteName)
    {
        _cteName = cteName;
        return this;
    }

    public WithRecursiveQueryBuilder AddCteQuery(string cteName, params IEnumerable<SelectQueryBuilder> queries)
    {
        // The queries given for one extra CTE are later joined with UNION ALL in the order they
        // were passed.
        _cteQueries.Add((cteName, queries));
        return this;
    }

    public SelectQueryBuilder AnchorQuery { get; init; }
    public SelectQueryBuilder EndSampleQuery { get; init; }
    public SelectQueryBuilder RecursiveQuery { get; init; }

    protected override string GenerateSql()
    {
        // This throws InvalidOperationException, not SqlBuilderException, when no name was set.
        if (string.IsNullOrEmpty(_cteName))
            throw new InvalidOperationException("CTE name must be specified for a recursive query.");

        var ctes = _cteQueries.Select(v => v.cteName + " AS (" + string.Join(" UNION ALL ", v.cteQuery.Select(q => q.Build()).ToArray()) + ")");

        var additionalCtes = string.Join(", ", ctes);
        // The separating comma is emitted only when extra CTEs exist, so the statement stays valid
        // without them.
        var additionalCtesWithComma = _cteQueries.Count > 0 ? ", " : "";

        var query = $@"
WITH RECURSIVE {_cteName} AS ({AnchorQuery.Build()}
    UNION ALL
{RecursiveQuery.Build()}
){additionalCtesWithComma}
{additionalCtes}
{EndSampleQuery.Build()};";

        return query;
    }

    protected override SqlQueryType SqlQueryType => SqlQueryType.Recursive;
    public override IEnumerable<DbParameter> GetParameters()
    {
        return _context.GetParameters();
    }
}

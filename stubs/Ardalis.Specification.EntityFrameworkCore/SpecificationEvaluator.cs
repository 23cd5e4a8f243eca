// Stand-in for Ardalis.Specification.EntityFrameworkCore's SpecificationEvaluator: applies a
// specification's criteria, includes, ordering, paging, tracking options and selector to an IQueryable.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace Ardalis.Specification.EntityFrameworkCore;

public class SpecificationEvaluator : ISpecificationEvaluator
{
    public static SpecificationEvaluator Default { get; } = new();

    public IQueryable<TResult> GetQuery<T, TResult>(IQueryable<T> query, ISpecification<T, TResult> specification)
        where T : class
    {
        var q = GetQuery(query, (ISpecification<T>)specification);
        return specification.Selector != null
            ? q.Select(specification.Selector)
            : q.SelectMany(specification.SelectorMany ?? throw new InvalidOperationException("The specification has no selector."));
    }

    public IQueryable<T> GetQuery<T>(IQueryable<T> query, ISpecification<T> specification, bool evaluateCriteriaOnly = false)
        where T : class
    {
        query = WhereEvaluator.Instance.GetQuery(query, specification);
        if (evaluateCriteriaOnly) return query;

        var path = "";
        foreach (var include in specification.IncludeExpressions)
        {
            var member = MemberPath(include.LambdaExpression.Body);
            path = include.Type == IncludeTypeEnum.ThenInclude ? path + "." + member : member;
            query = query.Include(path);
        }
        foreach (var include in specification.IncludeStrings)
            query = query.Include(include);

        query = OrderEvaluator.Instance.GetQuery(query, specification);
        query = PaginationEvaluator.Instance.GetQuery(query, specification);

        if (specification.IgnoreQueryFilters) query = query.IgnoreQueryFilters();
        if (specification.AsNoTracking) query = query.AsNoTracking();
        else if (specification.AsNoTrackingWithIdentityResolution) query = query.AsNoTrackingWithIdentityResolution();
        else if (specification.AsTracking) query = query.AsTracking();
        if (specification.AsSplitQuery) query = RelationalQueryableExtensions.AsSplitQuery(query);
        return query;
    }

    // x => x.A.B gives "A.B".
    private static string MemberPath(Expression body)
    {
        var names = new List<string>();
        while (body is UnaryExpression u) body = u.Operand;
        while (body is MemberExpression m)
        {
            names.Insert(0, m.Member.Name);
            body = m.Expression;
        }
        return string.Join(".", names);
    }
}

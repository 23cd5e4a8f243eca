// Stand-in for Ardalis.Specification.EntityFrameworkCore's SpecificationEvaluator: applies a
// specification's criteria, includes, ordering, paging, tracking options and selector to an IQueryable.
using System.Reflection;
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

        // Each include is applied as its own lambda (a filtered or ordered include such as t => t.Stages.OrderBy(...) too),
        // a ThenInclude after a collection or after a reference as EF Core's overload for it.
        IQueryable included = query;
        foreach (var include in specification.IncludeExpressions)
        {
            var lambda = include.LambdaExpression;
            if (include.Type == IncludeTypeEnum.Include)
                included = (IQueryable)IncludeMethod.MakeGenericMethod(typeof(T), lambda.ReturnType).Invoke(null, [included, lambda])!;
            else
            {
                var previous = include.PreviousPropertyType!;
                var element = previous == typeof(string) ? null : Array.Find([previous, .. previous.GetInterfaces()],
                    i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];
                var method = element != null
                    ? ThenIncludeAfterCollection.MakeGenericMethod(typeof(T), element, lambda.ReturnType)
                    : ThenIncludeAfterReference.MakeGenericMethod(typeof(T), previous, lambda.ReturnType);
                included = (IQueryable)method.Invoke(null, [included, lambda])!;
            }
        }
        query = (IQueryable<T>)included;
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

    private static readonly MethodInfo IncludeMethod = typeof(EntityFrameworkQueryableExtensions).GetMethods()
        .Single(m => m.Name == nameof(EntityFrameworkQueryableExtensions.Include) && m.GetParameters()[1].ParameterType != typeof(string));

    private static readonly MethodInfo ThenIncludeAfterCollection = ThenInclude(previous => previous.IsGenericType && previous.GetGenericTypeDefinition() == typeof(IEnumerable<>));

    private static readonly MethodInfo ThenIncludeAfterReference = ThenInclude(previous => previous.IsGenericParameter);

    // The ThenInclude overload whose previous property (the includable queryable's second type argument) is as asked.
    private static MethodInfo ThenInclude(Func<Type, bool> previous) => typeof(EntityFrameworkQueryableExtensions).GetMethods()
        .Single(m => m.Name == nameof(EntityFrameworkQueryableExtensions.ThenInclude) && previous(m.GetParameters()[0].ParameterType.GetGenericArguments()[1]));
}

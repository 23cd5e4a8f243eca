/*
 * Extension methods that shape an IQueryable for a paged list: free-text search, sorting by a
 * named column, filters by string, enum or date range, and a final skip/take. Each filter is built
 * as an expression tree from a caller-supplied selector lambda rather than as a compiled delegate,
 * so the query stays composable. The private predicate builders reuse the selector's own body and
 * parameter and wrap them in a Contains call or a comparison. ApplyPagination only skips and
 * takes, so it pages whatever filtering and ordering were applied before it.
 */
using System.Linq.Expressions;
using System.Reflection;
using WelveLia.ViewModels.Paginator;


namespace WelveLia.Infrastructure.Extensions;

public static class PaginationExtensions
{
    /// <summary>
    /// Resolved once: the instance string.Contains overload taking a single string, used as the
    /// method node of search predicates.
    /// </summary>
    private static readonly MethodInfo StringContainsMethod = typeof(string).GetMethod("Contains", [typeof(string)])!;

    /// <summary>
    /// Enumerable has a two-argument Contains(source, value) and a three-argument one with a
    /// comparer; the length check keeps the first, an open generic definition that is later closed
    /// per value type.
    /// </summary>
    private static readonly MethodInfo EnumerableContainsMethod = typeof(Enumerable)
        .GetMethods(BindingFlags.Public | BindingFlags.Static)
        .Where(method => method.Name == "Contains")
        .Single(method => method.GetParameters().Length == 2);

    public static IQueryable<T> ApplyPagination<T>(this IQueryable<T> query, BasePaginator paginator)
    {
        // Example: Skip 20, Take 10 yields items 21 to 30 of the query as shaped so far.
        return query.Skip(paginator.Pager.Skip).Take(paginator.Pager.Take);
    }

    public static IQueryable<T> ApplySearch<T>(this IQueryable<T> query, BasePaginator paginator, Expression<Func<T, string>> selector)
    {
        // Null, empty or whitespace search text leaves the query unfiltered.
        if (string.IsNullOrWhiteSpace(paginator.SearchText))
        {
            return query;
        }

        // Substring match on the selected string: the search text "ab" keeps a row whose value is
        // "cab".
        var predicate = BuildContainsPredicate(paginator.SearchText, selector);
        return query.Where(predicate);
    }

    /// <summary>
    /// Maps a column name from the paginator to the key selector used for ordering.
    /// </summary>
    public delegate Expression<Func<T, object>> SelectorMapper<T>(string column);

    public static IQueryable<T> ApplySorting<T>(this IQueryable<T> query, BasePaginator paginator, SelectorMapper<T> mapper)
    {
        // The mapper is only called when a sort column is given.
        if (string.IsNullOrWhiteSpace(paginator.SortColumn))
        {
            return query;
        }

        var selector = mapper(paginator.SortColumn);
        // Only the exact strings "ascend" and "descend" sort; any other direction, including null
        // or different casing, returns the query unsorted.
        return paginator.SortDirection switch
        {
            "ascend" => query.OrderBy(selector),
            "descend" => query.OrderByDescending(selector),
            _ => query
        };
    }

    public static IQueryable<T> ApplyFilter<T>(this IQueryable<T> query, Expression<Func<T, string>> selector, KeyValuePair<string, string[]> filter)
    {
        // An empty array, or an array holding a single null, means no filter.
        if (filter.Value is { Length: 0 } or [null])
        {
            return query;
        }

        // Unlike ApplySearch, this uses the list overload, so values must match exactly: ["Open",
        // "Closed"] keeps rows whose selected string equals one of those two.
        var predicate = BuildContainsPredicate(filter.Value, selector);
        return query.Where(predicate);
    }

    public static IQueryable<T> ApplyFilter<T, TEnum>(this IQueryable<T> query, Expression<Func<T, TEnum>> selector, KeyValuePair<string, string[]> filter) where TEnum : struct, Enum
    {
        if (filter.Value is { Length: 0 } or [null])
        {
            return query;
        }

        // Select is deferred, so Enum.Parse runs when the value list is enumerated, not here; a
        // name that is not a member, such as "Foo", then throws ArgumentException, while numeric
        // strings are accepted.
        var enumValues = filter.Value.Select(x => Enum.Parse<TEnum>(x));
        var predicate = BuildContainsPredicate(enumValues, selector);
        return query.Where(predicate);
    }

    public static IQueryable<T> ApplyFilter<T>(this IQueryable<T> query, Expression<Func<T, DateTime>> selector, KeyValuePair<string, string[]> filter)
    {
        // Two-slot list [start, end] forms a half-open range: start inclusive, end exclusive,
        // either side may be null. Both strings are parsed as DateTimeOffset and turned into UTC,
        // so a start carrying a +02:00 offset becomes a clock time two hours earlier. A single
        // non-null element, more than two elements or an unparseable string throws
        // NotSupportedException.
        var filteredQuery = filter.Value switch
        {
            [] or [null] or [null, null] => query,

            [var startStr, null] when DateTimeOffset.TryParse(startStr, out var start) =>
                query.Where(BuildStartPredicate<T>(start.UtcDateTime, selector)),

            [null, var endStr] when DateTimeOffset.TryParse(endStr, out var end) =>
                query.Where(BuildEndPredicate<T>(end.UtcDateTime, selector)),

            [var startStr, var endStr] when DateTimeOffset.TryParse(startStr, out var start) && DateTimeOffset.TryParse(endStr, out var end) =>
                query.Where(BuildStartPredicate<T>(start.UtcDateTime, selector))
                     .Where(BuildEndPredicate<T>(end.UtcDateTime, selector)),

            _ => throw new NotSupportedException()
        };

        return filteredQuery;
    }

    /// <summary>
    /// Apply filter vs datatype
    /// </summary>
    public static IQueryable<T> ApplyFilter<T>(this IQueryable<T> query, Expression<Func<T, DateTimeOffset>> selector, KeyValuePair<string, string[]> filter)
    {
        // The UTC DateTime bounds convert implicitly to DateTimeOffset with zero offset, so these
        // calls resolve to the DateTimeOffset helpers; DateTimeOffset comparison uses the UTC
        // instant, so stored offsets do not skew the range.
        var filteredQuery = filter.Value switch
        {
            [] or [null] or [null, null] => query,

            [var startStr, null] when DateTimeOffset.TryParse(startStr, out var start) =>
                query.Where(BuildStartPredicate<T>(start.UtcDateTime, selector)),

            [null, var endStr] when DateTimeOffset.TryParse(endStr, out var end) =>
                query.Where(BuildEndPredicate<T>(end.UtcDateTime, selector)),

            [var startStr, var endStr] when DateTimeOffset.TryParse(startStr, out var start) && DateTimeOffset.TryParse(endStr, out var end) =>
                query.Where(BuildStartPredicate(start.UtcDateTime, selector))
                     .Where(BuildEndPredicate(end.UtcDateTime, selector)),

            _ => throw new NotSupportedException()
        };

        return filteredQuery;
    }

    #region Predicate builders
    /// <summary>
    /// Builds x =&gt; selector(x).Contains(search) by reusing the selector's body, so no invocation
    /// node is added to the tree.
    /// </summary>
    private static Expression<Func<T, bool>> BuildContainsPredicate<T>(string? search, Expression<Func<T, string>> selector)
    {
        var property = selector.Body;
        var param = selector.Parameters[0];

        // Constant filter value
        var constant = Expression.Constant(search, typeof(string));

        // Call property.Contains(constant)
        var methodCall = Expression.Call(property, StringContainsMethod, constant);

        // The lambda must take the selector's own parameter object; the body refers to it, and a
        // fresh parameter would leave it unbound.
        return Expression.Lambda<Func<T, bool>>(methodCall, param);
    }

    /// <summary>
    /// Builds x =&gt; values.Contains(selector(x)), a membership test against a fixed list.
    /// </summary>
    private static Expression<Func<T, bool>> BuildContainsPredicate<T, TValue>(IEnumerable<TValue> values, Expression<Func<T, TValue>> selector)
    {
        var property = selector.Body;
        var param = selector.Parameters[0];

        // Constant filter values
        var constant = Expression.Constant(values, typeof(IEnumerable<TValue>));

        // Call Enumerable.Contains<TValue>(values, property)
        var method = EnumerableContainsMethod.MakeGenericMethod(typeof(TValue));
        // Static call: the value list is the source and the selected property is the item looked
        // up.
        var methodCall = Expression.Call(method, constant, property);

        return Expression.Lambda<Func<T, bool>>(methodCall, param);
    }

    /// <summary>
    /// DateTime helper
    /// </summary>
    private static Expression<Func<T, bool>> BuildStartPredicate<T>(DateTime start, Expression<Func<T, DateTime>> selector)
    {
        // Inclusive start: a row exactly at the start time is kept.
        var comparer = Expression.GreaterThanOrEqual(selector.Body, Expression.Constant(start));
        return Expression.Lambda<Func<T, bool>>(comparer, selector.Parameters);
    }

    /// <summary>
    /// DateTimeOffset helper
    /// </summary>
    private static Expression<Func<T, bool>> BuildStartPredicate<T>(DateTimeOffset start, Expression<Func<T, DateTimeOffset>> selector)
    {
        var comparer = Expression.GreaterThanOrEqual(selector.Body, Expression.Constant(start));
        return Expression.Lambda<Func<T, bool>>(comparer, selector.Parameters);
    }


    /// <summary>
    /// DateTime helper
    /// </summary>
    private static Expression<Func<T, bool>> BuildEndPredicate<T>(DateTime end, Expression<Func<T, DateTime>> selector)
    {
        // Exclusive end: a row exactly at the end time is dropped, so ranges that share a boundary
        // do not overlap.
        var comparer = Expression.LessThan(selector.Body, Expression.Constant(end));
        return Expression.Lambda<Func<T, bool>>(comparer, selector.Parameters);
    }

    /// <summary>
    /// DateTimeOffset predicate
    /// </summary>
    private static Expression<Func<T, bool>> BuildEndPredicate<T>(DateTimeOffset end, Expression<Func<T, DateTimeOffset>> selector)
    {
        // Same exclusive end bound for DateTimeOffset columns.
        var comparer = Expression.LessThan(selector.Body, Expression.Constant(end));
        return Expression.Lambda<Func<T, bool>>(comparer, selector.Parameters);
    }
    #endregion
}

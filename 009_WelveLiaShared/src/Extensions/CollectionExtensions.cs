namespace WelveLia.Shared.Extensions;

public static class CollectionExtensions
{
    /// <summary>Adds the items and returns the same set, so calls can be chained.</summary>
    public static HashSet<T> AddRange<T>(this HashSet<T> set, IEnumerable<T> items)
    {
        set.UnionWith(items);
        return set;
    }

    /// <summary>Each item, then its children (depth first, in order).</summary>
    public static IEnumerable<T> Flatten<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> children)
    {
        foreach (var item in source)
        {
            yield return item;
            foreach (var child in children(item).Flatten(children))
                yield return child;
        }
    }

    /// <summary>True when the sequence has no item.</summary>
    public static bool IsEmpty<T>(this IEnumerable<T> source) => !source.Any();

    /// <summary>True when the sequence is not null and has an item.</summary>
    public static bool NotEmpty<T>(this IEnumerable<T>? source) => source != null && source.Any();
}

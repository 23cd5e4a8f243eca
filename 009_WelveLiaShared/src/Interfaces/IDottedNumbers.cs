namespace WelveLia.Shared.Interfaces;

/// <summary>
/// An item with a dotted number ("1.2.10"); <see cref="Comparer"/> orders such numbers part by part,
/// numeric parts as numbers, so "1.2" comes before "1.10" and a prefix before its children.
/// </summary>
public interface IDottedNumbers
{
    string Number { get; }

    static IComparer<IDottedNumbers> Comparer { get; } =
        Comparer<IDottedNumbers>.Create((x, y) => CompareNumbers(x?.Number, y?.Number));

    static int CompareNumbers(string? x, string? y)
    {
        var xs = (x ?? string.Empty).Split('.');
        var ys = (y ?? string.Empty).Split('.');
        for (var i = 0; i < Math.Min(xs.Length, ys.Length); i++)
        {
            var c = long.TryParse(xs[i], out var a) && long.TryParse(ys[i], out var b)
                ? a.CompareTo(b)
                : string.Compare(xs[i], ys[i], StringComparison.Ordinal);
            if (c != 0) return c;
        }
        return xs.Length.CompareTo(ys.Length);
    }
}

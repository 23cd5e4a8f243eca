namespace WelveLia.Shared.Interfaces;

/// <summary>
<<<<<<< HEAD
/// An item with a dotted number ("1.2.10"); <see cref="Comparer"/> orders such numbers part by part,
/// numeric parts as numbers, so "1.2" comes before "1.10" and a prefix before its children.
=======
/// An item numbered with dot-separated segments, such as "1.2.10".
>>>>>>> h-srv-svc
/// </summary>
public interface IDottedNumbers
{
    string Number { get; }

<<<<<<< HEAD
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
=======
    /// <summary>
    /// Orders by Number segment by segment, numerically where both segments are numbers: "1.2"
    /// before "1.10", and "1" before "1.1". A null item sorts first.
    /// </summary>
    static IComparer<IDottedNumbers> Comparer { get; } = Comparer<IDottedNumbers>.Create((x, y) =>
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;
        var a = (x.Number ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries);
        var b = (y.Number ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            var c = int.TryParse(a[i], out var m) && int.TryParse(b[i], out var n)
                ? m.CompareTo(n)
                : string.CompareOrdinal(a[i], b[i]);
            if (c != 0) return c;
        }
        return a.Length.CompareTo(b.Length);
    });
>>>>>>> h-srv-svc
}

namespace WelveLia.Shared.Interfaces;

/// <summary>
/// An item numbered with dot-separated segments, such as "1.2.10".
/// </summary>
public interface IDottedNumbers
{
    string Number { get; }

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
}

namespace WelveLia.Services.Core.AccessRules;

/// <summary>
/// Orders process numbers such as "1.2.10" part by part: numeric parts by value (so "1.2" comes
/// before "1.10"), other parts ordinally, and a number before the numbers below it.
/// </summary>
public sealed class ProcessNumberComparer : IComparer<string>
{
    public static readonly ProcessNumberComparer Comparer = new();

    public int Compare(string? x, string? y)
    {
        var a = (x ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries);
        var b = (y ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            var c = int.TryParse(a[i], out var na) && int.TryParse(b[i], out var nb)
                ? na.CompareTo(nb)
                : string.CompareOrdinal(a[i], b[i]);
            if (c != 0) return c;
        }
        return a.Length.CompareTo(b.Length);
    }
}

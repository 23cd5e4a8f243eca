namespace WelveLia.Shared.Helpers;

public static class NamingHelper
{
    /// <summary>
    /// Makes a data set or field name usable as one part of a "table.column" name: trimmed, and each
    /// character other than a letter, digit or underscore (spaces, dots, quotes) replaced by "_".
    /// Null gives an empty string.
    /// </summary>
    public static string SanitizeName(this string? name) =>
        string.Concat((name ?? "").Trim().Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_'));
}

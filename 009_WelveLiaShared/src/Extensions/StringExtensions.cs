namespace WelveLia.Shared.Extensions;

public static class StringExtensions
{
    // Escapes the LIKE wildcards and the escape character itself, so the text matches literally
    // (PostgreSQL's default LIKE escape is the backslash).
    public static string EscapeLikePattern(this string value) =>
        value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
}

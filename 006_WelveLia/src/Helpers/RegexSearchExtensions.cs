using System.Text.RegularExpressions;

namespace WelveLia.Helpers;

public static class RegexSearchExtensions
{
    /// <summary>The search text as a pattern that matches it literally (its regex symbols escaped).</summary>
    public static string GetRegexSymbols(this string text) => Regex.Escape(text);
}

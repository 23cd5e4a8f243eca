using System.Globalization;
using System.Text.RegularExpressions;

namespace WelveLia.AI.Services.Graph;

/// <summary>
/// Санитизация значений для встраивания в Cypher-запросы Apache AGE.
/// Защита от Cypher injection в условиях opencypher.
/// </summary>
/// <remarks>
/// Apache AGE не поддерживает параметризованные Cypher-запросы (parametrized statements)
/// в стандартном смысле — всё передаётся как raw string. Единственная защита —
/// строгая валидация входных данных на стороне приложения: только буквенно-цифровые
/// идентификаторы для имён меток, GUID для ID, экранирование строк для properties.
/// </remarks>
internal static partial class AgeCypherSanitizer
{
    /// <summary>
    /// Валидирует имя вершины/ребра графа AGE.
    /// Разрешены только латинские буквы, цифры и подчёркивание (первый символ — буква или '_').
    /// </summary>
    public static string SanitizeLabel(string label)
    {
        if (!LabelPattern().IsMatch(label))
            throw new ArgumentException($"Недопустимое имя метки графа: '{label}'", nameof(label));
        return label;
    }

    /// <summary>
    /// Форматирует GUID в виде xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx (без кавычек).
    /// </summary>
    public static string SanitizeGuid(Guid value) =>
        value.ToString("D");

    /// <summary>
    /// Экранирует строку для Cypher: обратная косая черта, одинарная и двойная кавычки
    /// экранируются обратной косой чертой; '$', '{' и '}' записываются как \uXXXX.
    /// </summary>
    public static string SanitizeString(string value) =>
        value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"")
            .Replace("$", "\\u0024").Replace("{", "\\u007B").Replace("}", "\\u007D");

    /// <summary>
    /// Форматирует свойства вершины/ребра в Cypher-синтаксис.
    /// Каждое значение — через SanitizeString, ключи — в обратных кавычках.
    /// </summary>
    public static string FormatProperties(Dictionary<string, object> properties)
    {
        var parts = properties.Select(kv =>
        {
            // Numbers use the invariant culture, so 1.5 stays "1.5" under Russian settings. Other
            // types, such as bool or decimal, become quoted strings. A null value reaches the
            // default arm and throws.
            var val = kv.Value switch
            {
                Guid g => $"'{SanitizeGuid(g)}'",
                string s => $"'{SanitizeString(s)}'",
                int or long or double or float => Convert.ToString(kv.Value, CultureInfo.InvariantCulture)!,
                _ => $"'{SanitizeString(kv.Value.ToString()!)}'"
            };
            // Backticks inside keys are doubled, e.g. a`b becomes `a``b`.
            return $"`{kv.Key.Replace("`", "``")}`: {val}";
        });

        // An empty dictionary yields an empty string. No braces are added here.
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Anchored and ASCII-only, so empty, Cyrillic or spaced labels are rejected.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]*$")]
    private static partial Regex LabelPattern();
}

/*
 * Decides whether a monitoring object property type can be bound to a data source column, by
 * looking up the column data types allowed for that property type name. IsCompatible builds on
 * GetAllowedColumnTypes, and names and column types must match exactly, case included.
 */
using System.Linq;

namespace WelveLia.Services.DataSets.ObjectSource;

/// <summary>
/// Матрица совместимости типов свойств объекта мониторинга с колонками источника данных.
/// </summary>
public static class ObjectSourcePropertyTypeMatrix
{
    /// <summary>
    /// Several property types share column types: "Десятичное число" and "Процент" both accept only
    /// "decimal", while "Текст" and "Список" accept the same pair.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> AllowedColumnTypes = new Dictionary<string, string[]>
    {
        ["Текст"] = new[] { "text", "list" },
        ["Целое число"] = new[] { "integer" },
        ["Десятичное число"] = new[] { "decimal" },
        ["Процент"] = new[] { "decimal" },
        ["Истина/ложь"] = new[] { "boolean" },
        ["Ссылка"] = new[] { "link", "text" },
        ["Список"] = new[] { "text", "list" }
    };

    public static bool IsPropertyTypeSupported(string propertyTypeName) =>
        AllowedColumnTypes.ContainsKey(propertyTypeName);

    /// <summary>
    /// An unknown property type name yields an empty collection rather than null, so callers can
    /// enumerate it without checking.
    /// </summary>
    public static IReadOnlyList<string> GetAllowedColumnTypes(string propertyTypeName) =>
        AllowedColumnTypes.TryGetValue(propertyTypeName, out var value)
            ? value
            : [];

    public static bool IsCompatible(string propertyTypeName, string columnDataType)
    {
        var allowed = GetAllowedColumnTypes(propertyTypeName);
        // For example, ("Ссылка", "text") is true, but ("Ссылка", "Text") is false, and any
        // unknown property type is false.
        return allowed.Contains(columnDataType);
    }
}

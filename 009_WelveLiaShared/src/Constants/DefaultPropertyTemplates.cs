/*
 * Names the preset system properties and maps each one to a display label and a value type string,
 * while GetAll collects the names by reflection.
 */
using System.Collections.ObjectModel;
using System.Reflection;

namespace WelveLia.Shared.Constants;

public static class DefaultPropertyTemplates
{
    // предустановленные наборы свойств
    public const string DESCRIPTION = "system_description";
    public const string TECHNOLOGY = "system_technology";
    public const string PROBABILITY = "system_probability";
    public const string PROCESS_TIME = "system_process_time";


    /// <summary>
    /// Returns every public static string field, which here is the four constants; the two
    /// dictionaries fail the field type check, and any new public static string field would be
    /// picked up too.
    /// </summary>
    public static IReadOnlyList<string> GetAll() =>
        typeof(DefaultPropertyTemplates)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.FieldType == typeof(string))
            .Select(f => (string)f.GetValue(null)!)
            .ToList();

    /// <summary>
    /// Проверяет, является ли имя свойства системным.
    /// </summary>
    public static bool IsSystem(string name)
    {
        // Any name with the system_ prefix counts, in any letter case, not only the four constants
        // listed here.
        return name.StartsWith("system_", StringComparison.OrdinalIgnoreCase);
    }

    public static readonly IReadOnlyDictionary<string, string> DISPLAY_NAME_BY_NAME = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
    {
        [DESCRIPTION] = "Описание",
        [TECHNOLOGY] = "Технология",
        [PROBABILITY] = "Вероятность",
        [PROCESS_TIME] = "Время процесса"
    });

    public static readonly IReadOnlyDictionary<string, string> TYPE_BY_NAME = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
    {
        [DESCRIPTION] = "string",
        [TECHNOLOGY] = "string",
        [PROBABILITY] = "decimal",
        [PROCESS_TIME] = "time"
    });
}

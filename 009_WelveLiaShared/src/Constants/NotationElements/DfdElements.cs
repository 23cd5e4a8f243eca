/*
 * Holds the three DFD element keys with their Russian labels. It exposes AllElements, the one type
 * that can hold child processes, and per-type shape checks.
 */
using System.Collections.Frozen;

namespace WelveLia.Shared.Constants.NotationElements;

// DFD - Data Flow Diagram
// Диаграмма потоков данных
public static class DfdElements
{
    // Внешняя сущность
    public const string DFD_EXTERNAL_ENTITY = "dfd_external_entity";
    // Процессы
    public const string DFD_PROCESS = "dfd_process";
    // Хранилище данных
    public const string DFD_DATA_STORAGE = "dfd_data_storage";

    public static readonly FrozenDictionary<string, string> DISPLAY_NAME_BY_NAME = new Dictionary<string, string>()
    {
        {DFD_EXTERNAL_ENTITY, "Внешняя сущность"},
        {DFD_PROCESS, "Процесс"},
        {DFD_DATA_STORAGE, "Хранилище данных"},
    }.ToFrozenDictionary();

    /// <summary>
    /// Deferred reflection over this class's public static string fields, where only the three
    /// const keys qualify.
    /// </summary>
    private static readonly Lazy<IEnumerable<string>> _allElements = new(() => GetConstantValues());

    public static IEnumerable<string> AllElements => _allElements.Value;
    /// <summary>
    /// DFD_PROCESS alone feeds NotationsElements.CanHaveChildProcesses.
    /// </summary>
    public static readonly IReadOnlyCollection<string> CanHaveChildProcesses = [DFD_PROCESS];

    /// <summary>
    /// Empty, so no DFD type has default properties and indexer lookups throw KeyNotFoundException.
    /// </summary>
    public static readonly Dictionary<string, string[]> GetDefaultPropertyTemplate = new();

    private static IEnumerable<string> GetConstantValues(string? className = null)
    {
        // Поиск типа со всеми константами: либо данный класс,
        // либо вложенный в него класс с переданным className
        var type = className == null
            ? typeof(DfdElements)
            : typeof(DfdElements).GetNestedType(className);
    
        if (type == null)
        {
            throw new ArgumentException($"Class {className} not found in DfdElements.");
        }
    
        // Получение всех полей типа
        var fields = type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
        var constants = fields
            .Where(x => x.FieldType == typeof(string))
            .Select(field => (string?) field.GetValue(null));
    
        return constants;
    }
    
    public static bool IsResizable(string? type)
    {
        return true;
    }

    /// <summary>
    /// True only for DFD_PROCESS. String == is ordinal, so null, any other key or a different
    /// casing gives false.
    /// </summary>
    public static bool IsProportionality(string? type)
    {
        return DFD_PROCESS == type;
    }

    public static (string, string) GetTypeAndSubTypeElements(string? elementName)
    {
        return ("", "");
    }
}

namespace WelveLia.Common;

/// <summary>
/// Ключи и человекочитаемые имена предустановленных системных папок
/// для <see cref="StorageContainerType"/>=<c>system-folder</c>.
/// </summary>
public static class StorageSystemFolders
{
    /// <summary>
    /// Ключ системной папки шаблонов экспорта регламента процесса.
    /// </summary>
    public const string RegulationExportTemplatesKey = "regulation-export-templates";

    /// <summary>
    /// Имена системных папок по ключу <c>system_key</c>.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DefaultNames =
        new Dictionary<string, string>
        {
            [RegulationExportTemplatesKey] = "Шаблон экспорта регламента процесса"
        };

    /// <summary>
    /// Возвращает имя системной папки по ключу или выбрасывает исключение,
    /// если ключ неизвестен.
    /// </summary>
    public static string ResolveName(string systemKey)
    {
        // Keys compare ordinally and case-sensitively, so "Regulation-Export-Templates" throws. A
        // null key makes TryGetValue throw ArgumentNullException before this check.
        if (!DefaultNames.TryGetValue(systemKey, out var name))
        {
            throw new ArgumentException(
                $"Unknown system folder key: {systemKey}", nameof(systemKey));
        }

        return name;
    }
}

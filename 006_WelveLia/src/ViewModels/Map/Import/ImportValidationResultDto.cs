namespace WelveLia.ViewModels.Map.Import;

/// <summary>
/// Результат валидации импорта карт из JSON файла
/// </summary>
/// <param name="IsValid">Файл валиден и может быть импортирован</param>
/// <param name="Errors">Список ошибок валидации</param>
/// <param name="ValidMaps">Список ID валидных карт</param>
/// <param name="ProblematicMaps">Список ID проблемных карт</param>
/// <param name="Notation">Название нотации</param>
/// <param name="TotalMapsCount">Общее количество карт в файле</param>
public record ImportValidationResultDto(
    bool IsValid,
    List<MapValidationError> Errors,
    List<string> ValidMaps,
    List<string> ProblematicMaps,
    string Notation,
    int TotalMapsCount)
{
    /// <summary>
    /// An empty Errors list makes both flags false. An error built without IsCritical counts as
    /// critical. IsValid is stored separately and is not derived from these flags.
    /// </summary>
    public bool HasCriticalErrors => Errors.Any(e => e.IsCritical);
    public bool HasWarnings => Errors.Any(e => !e.IsCritical);
}

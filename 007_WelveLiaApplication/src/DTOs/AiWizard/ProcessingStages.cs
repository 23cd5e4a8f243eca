/*
 * Russian display labels for the successive AI Wizard processing stages, kept as compile-time
 * string constants.
 */
namespace WelveLia.Application.DTOs.AiWizard;

/// <summary>
/// Константы названий этапов обработки AI Wizard.
/// </summary>
public static class ProcessingStages
{
    /// <summary>
    /// The values are Russian text, not identifiers, so any code comparing stage strings depends on
    /// the exact wording.
    /// </summary>
    public const string Initializing = "Инициализация";
    public const string LoadingFiles = "Загрузка документов";
    public const string AnalyzingContent = "Анализ содержимого";
    public const string ExtractingProcesses = "Извлечение процессов";
    public const string BuildingMaps = "Построение карт процессов";
    public const string OptimizingResults = "Оптимизация результатов";
    public const string Finalizing = "Завершение";
}

namespace WelveLia.Application.DTOs.TaskRecorder.RecordingRules;

/// <summary>
/// Full is 0, so an unset scope is the wider one, covering every version and variant.
/// </summary>
public enum RestrictionScope
{
    /// <summary>
    /// Запрет редактирования элемента во всех версиях выбранного плана и во всех вариантах.
    /// </summary>
    Full = 0,

    /// <summary>
    /// Запрет редактирования элемента в рамках одной версии плана и всех её вариантов.
    /// </summary>
    Partial
};

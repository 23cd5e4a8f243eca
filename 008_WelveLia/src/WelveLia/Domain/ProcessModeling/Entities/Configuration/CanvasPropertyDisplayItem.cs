using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.Domain.ProcessModeling.Entities.Configuration;

/// <summary>
/// Представляет свойстов элемента
/// </summary>
public class CanvasPropertyDisplayItem : ICachedResource
{
    public int Id { get; set; }

    /// <summary>
    /// Each item belongs to one setting, and SortOrder orders the items within it.
    /// </summary>
    public int SettingId { get; set; }
    public CanvasPropertyDisplaySetting Setting { get; set; } = default!;
    /// <summary>
    /// ID шаблона свойства
    /// </summary>
    public int PropertyTemplateId { get; set; }
    /// <summary>
    /// Шаблон свойства
    /// </summary>
    public PropertyTemplate PropertyTemplate { get; set; } = default!;
    /// <summary>
    /// Цвет элемента при отображении
    /// </summary>
    public string? Color { get; set; }
    /// <summary>
    /// Порядок сортировки элемента уровнений обьекта карты
    /// </summary>
    public int SortOrder { get; set; }
}

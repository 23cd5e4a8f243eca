using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.Domain.ProcessModeling.Entities.Configuration;

/// <summary>
/// Display settings for one notation and/or level.
/// </summary>
public class CanvasPropertyDisplaySetting : ICachedResource
{
    public int Id { get; set; }

    /// <summary>
    /// Nullable even though it starts empty, so check for null after it has been reassigned or
    /// loaded.
    /// </summary>
    public List<CanvasPropertyDisplayItem>? Items { get; set; } = new();

    /// <summary>
    /// ID нотации, к которой относятся настройки
    /// </summary>
    public int? NotationId { get; set; }
    /// <summary>
    /// Нотация, к которой относятся настройки
    /// </summary>
    public Notation Notation { get; set; } = default!;

    /// <summary>
    /// ID уровня, на котором применяются данные настройки
    /// </summary>
    public int? LevelSettingId { get; set; }
    /// <summary>
    /// Уровень, на котором применяются данные настройки
    /// </summary>
    public LevelSetting? LevelSetting { get; set; } = default!;
    /// <summary>
    /// 1 - если включены свойства для отображения на уровне, 0 - если выключены
    /// </summary>
    public bool IsEnabled { get; set; }
    /// <summary>
    /// 1 - если отображть свойства на диаграмме, 0 - если нет
    /// </summary>
    public bool IsShowProperties { get; set; }
    /// <summary>
    /// Позиция отображения свойств для элемента
    /// </summary>
    public string? Position {  get; set; }
    /// <summary>
    /// Запрещает пользователю изменять данную настройку
    /// </summary>
    public bool BanCustomSettings { get; set; }
}

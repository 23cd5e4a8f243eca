namespace WelveLia.Domain.ProcessModeling.Entities.Configuration;

/// <summary>
/// Стли отображения связи
/// </summary>
public class NotationConnectorStyle
{
    /// <summary>
    /// Гуид связи
    /// </summary>
    public Guid NotationConnectorId { get; set; }

    /// <summary>
    /// Связь со стилем
    /// </summary>
    public NotationConnector NotationConnector { get; init; }

    #region Отображение линии

    /// <summary>
    /// Окрас линии связи
    /// </summary>
    public required string LineColor { get; set; }

    #endregion

    #region Отображение названия связи

    /// <summary>
    /// Цвет шрифта
    /// </summary>
    public required string FontColor { get; set; }

    /// <summary>
    /// Размер шрифта
    /// </summary>
    public int FontSize { get; set; }

    /// <summary>
    /// Полужирный
    /// </summary>
    public bool FontBold { get; set; }

    /// <summary>
    /// Курсив
    /// </summary>
    public bool FontItalic { get; set; }

    /// <summary>
    /// Подчеркивание
    /// </summary>
    public bool FontUnderline { get; set; }

    /// <summary>
    /// Перечеркивание
    /// </summary>
    public bool FontStrikethrough { get; set; }

    /// <summary>
    /// Активировано ли окружение названия
    /// </summary>
    public bool LabelBorderVisible { get; set; } = true;

    /// <summary>
    /// Цвет рамки окружения
    /// </summary>
    public required string LabelBorderColor { get; set; }

    /// <summary>
    /// Цвет фона окружения
    /// </summary>
    public required string LabelBackgroundColor { get; set; }

    #endregion


    /// <summary>
    /// EdgeType is required like the colour strings, so a style cannot be created without it.
    /// LabelBorderVisible starts true, so a new label gets a border unless it is switched off. Font
    /// flags start false.
    /// </summary>
    public required string EdgeType { get; set; }
}

namespace WelveLia.Shared.Interfaces;

/// <summary>
/// MapStyles.NodeDefaultStyles has constants named after these five members, plus font style flags
/// that are not present here.
/// </summary>
public interface INodeStyle
{
    /// <summary>
    /// Получает или задает цвет текста.
    /// </summary>
    public string TextColor { get; set; }

    /// <summary>
    /// Получает или задает цвет заливки.
    /// </summary>
    public string FillColor { get; set; }

    /// <summary>
    /// Получает или задает, является ли граница пунктирной.
    /// </summary>
    public bool BorderDashed { get; set; }

    /// <summary>
    /// Получает или задает цвет границы.
    /// </summary>
    public string BorderColor { get; set; }

    /// <summary>
    /// Получает или задает размер шрифта.
    /// </summary>
    public int FontSize { get; set; }
}

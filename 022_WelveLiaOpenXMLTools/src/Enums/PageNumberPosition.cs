namespace WelveLia.OpenXMLTools.Enums;

/// <summary>
/// Место вставки номера страницы
/// </summary>
public enum PageNumberPosition
{
    /// <summary>
    /// В Header
    /// </summary>
    Header = 1,
    /// <summary>
    /// В Footer
    /// </summary>
    Footer = 2
}

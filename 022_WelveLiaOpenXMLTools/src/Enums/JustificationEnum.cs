namespace WelveLia.OpenXMLTools.Enums;

/// <summary>
/// Расположение текста по горизонтали
/// </summary>
public enum JustificationEnum
{
    /// <summary>
    /// По левому краю
    /// </summary>
    Left = 1,
    /// <summary>
    /// По центру
    /// </summary>
    Center = 2,
    /// <summary>
    /// По правому краю
    /// </summary>
    Right = 3
}

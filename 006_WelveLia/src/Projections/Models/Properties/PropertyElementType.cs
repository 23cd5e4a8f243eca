namespace WelveLia.Projections.Models.Properties;

/// <summary>
/// Тип элемента диаграммы
/// </summary>
public enum PropertyElementType
{
    /// <summary>
    /// Starts at 1, so 0 is not a valid element type.
    /// </summary>
    Node = 1,
    Connector = 2
}

namespace WelveLia.Shared.Enums;
/// <summary>
/// Типы размещения подписи.
/// </summary>
public enum LabelPlacementType
{
    /// <summary>
    /// Снизу.
    /// </summary>
    Bottom = 0,

    /// <summary>
    /// Сверху.
    /// </summary>
    Top = 1,

    /// <summary>
    /// Справа.
    /// </summary>
    Right = 2,

    /// <summary>
    /// Слева.
    /// </summary>
    Left = 3,

    /// <summary>
    /// Older names of Bottom, the default placement (0): the importers use them for a label with no
    /// position of its own.
    /// </summary>
    Inner = Bottom,
    Center = Bottom
}

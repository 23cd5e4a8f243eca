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
    Left = 3
}

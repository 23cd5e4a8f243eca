namespace WelveLia.Shared.Constants;

/// <summary>
/// The bounds are bytes, 1 and 30; a default byte of 0 lies below MinLevel.
/// </summary>
public static class LevelSettings
{
    /// <summary>
    /// Минимальный доступный уровень
    /// </summary>
    public const byte MinLevel = 1;
    /// <summary>
    /// Максимальный доступный уровень
    /// </summary>
    public const byte MaxLevel = 30;
}

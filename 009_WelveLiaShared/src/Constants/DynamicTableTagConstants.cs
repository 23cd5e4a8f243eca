namespace WelveLia.Shared.Constants;

/// <summary>
/// The value is Russian display text and public const, so consumers embed it at compile time.
/// </summary>
public static class DynamicTableTagConstants
{
    /// <summary>
    /// Системные теги
    /// </summary>
    public const string SYSTEM = "Системные";
}

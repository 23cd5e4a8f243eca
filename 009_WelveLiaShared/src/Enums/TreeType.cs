namespace WelveLia.Shared.Enums;

/// <summary>
/// Вид представления модели ошс
/// </summary>
public enum TreeType
{
    /// <summary>
    /// Аналитическое
    /// </summary>
    Analytic = 1,

    /// <summary>
    /// Продуктовое
    /// </summary>
    Product = 2
}

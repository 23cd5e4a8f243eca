namespace WelveLia.Shared.Interfaces;

/// <summary>
/// X and Y give the position, and Width and Height give the size; nothing here keeps the size
/// non-negative.
/// </summary>
public interface IBounds
{
    /// <summary>
    /// Получает или задаёт позицию X.
    /// </summary>
    double X { get; set; }

    /// <summary>
    /// Получает или задаёт позицию Y.
    /// </summary>
    double Y { get; set; }

    /// <summary>
    /// Получает или задаёт ширину.
    /// </summary>
    double Width { get; set; }

    /// <summary>
    /// Получает или задаёт высоту.
    /// </summary>
    double Height { get; set; }
}

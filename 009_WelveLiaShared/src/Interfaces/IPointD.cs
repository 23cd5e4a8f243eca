namespace WelveLia.Shared.Interfaces;

/// <summary>
/// Определяет контракт для объектов, имеющих координаты на плоскости.
/// </summary>
public interface IPointD
{
    /// <summary>
    /// Получает или задаёт координату X.
    /// </summary>
    double X { get; set; }

    /// <summary>
    /// Получает или задаёт координату Y.
    /// </summary>
    double Y { get; set; }
}

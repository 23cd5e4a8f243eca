
namespace WelveLia.Application.DTOs.ProcessModeling.Map;

/// <summary>
/// Ф.А.9.1. Впомогательный интерфейс определения возможностей элемента карты процесса.
/// </summary>
public interface IMapNodeCapabilities
{
    /// <summary>
    /// Может ли данный элемент стать дочерним.
    /// </summary>
    bool CanHaveChilds { get; set; }
    /// <summary>
    /// Может ли выступать внешним текстом.
    /// </summary>
    bool CanHaveOuterText { get; set; }
    /// <summary>
    /// Может ли у данной ноды присутствовать внутренние ноды (границы, якоря и т.д.).
    /// </summary>
    bool CanHaveInnerNodes { get; set; }
    /// <summary>
    /// Может ли у данной ноды присутствовать внешние ноды (границы, сливания и т.д.).
    /// </summary>
    bool CanHaveBoundaryNodes { get; set; }
    /// <summary>
    /// Может ли данная нода имеет маркеры.
    /// </summary>
    bool CanHaveMarkers { get; set; }
    /// <summary>
    /// Границы, которые можно приклеить к существующему элементу (объекту).
    /// </summary>
    bool CanAttachToBorder { get; set; }
    /// <summary>
    /// Граница у объекта.
    /// </summary>
    bool IsBoundary { get; set; }
}

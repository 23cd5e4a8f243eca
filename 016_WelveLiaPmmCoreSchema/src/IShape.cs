#nullable enable
namespace WelveLia.PmmCore.Schema
{
    /// <summary>
    /// Интерфейс для объекта с информацией о фигурах и связях.
    /// </summary>
    public interface IShape
    {
        /// <summary>
        /// Позиция объекта по оси Х.
        /// </summary>
        double X { get; set; }

        /// <summary>
        /// Позиция объекта по оси Y.
        /// </summary>
        double Y { get; set; }

        /// <summary>
        /// Ширина объекта.
        /// </summary>
        double Width { get; set; }

        /// <summary>
        /// Высота объекта.
        /// </summary>
        double Height { get; set; }
    }
}

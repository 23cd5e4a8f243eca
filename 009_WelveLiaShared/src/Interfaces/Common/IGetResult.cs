namespace WelveLia.Shared.Interfaces.Common;

/// <summary>
/// Интерфейс для получения значения
/// </summary>
public interface IGetResult<out T>
{
    /// <summary>
    /// Метод получения значения
    /// </summary>
    /// <returns>Возращает значение</returns>
    T GetResult();
}

namespace WelveLia.Common.Dtos;

/// <summary>
/// Тип различия между записями
/// </summary>
public enum DifferenceType
{
    /// <summary>
    /// Добавлена новая запись
    /// </summary>
    Added = 1,

    /// <summary>
    /// Изменена существующая запись
    /// </summary>
    Modified = 2,

    /// <summary>
    /// Запись была удалена
    /// </summary>
    Deleted = 3
}

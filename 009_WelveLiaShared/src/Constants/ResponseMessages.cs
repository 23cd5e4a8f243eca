namespace WelveLia.Shared.Constants;

/// <summary>
/// Общие сообщения ответов системы.
/// </summary>
public static class ResponseMessages
{
    /// <summary>
    /// Удаление успешно.
    /// </summary>
    public const string DELETED = "Deleted";

    /// <summary>
    /// Объект не найден.
    /// </summary>
    public const string NOT_FOUND = "NotFound";

    /// <summary>
    /// Лицензия не найдена
    /// </summary>
    public const string LIC_NOT_FOUND = "LicNotFound";
}

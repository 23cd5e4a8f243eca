using WelveLia.Domain.Common.Enums;

namespace WelveLia.Application.Interfaces.TaskMining;

/// <summary>
/// Сервис для работы с именованием и отображением правил записи.
/// Предоставляет методы для получения отображаемых названий
/// ключей запрета и модулей программы.
/// </summary>
public interface IRecordingRuleNamingService
{
    /// <summary>
    /// Получает имя модуля программы по ключу запрета.
    /// </summary>
    /// <param name="prohibitionKey">Ключ запрета.</param>
    /// <returns>Отображаемое имя модуля.</returns>
    string GetProhibitionModuleNameByKey(string prohibitionKey);

    /// <summary>
    /// Получает отображаемое название ключа запрета.
    /// </summary>
    /// <param name="prohibitionKey">Ключ запрета.</param>
    /// <returns>Отображаемое название ключа запрета.</returns>
    string GetProhibitionKeyDisplayName(string prohibitionKey);

    /// <summary>
    /// Получает отображаемое название режима единицы считывания.
    /// </summary>
    /// <param name="mode">Режим единицы считывания.</param>
    /// <returns>Отображаемое название режима.</returns>
    string GetUnitDisplayName(string mode);

    /// <summary>
    /// Получает все ключи запрета со ссылками их отображаемых имен.
    /// </summary>
    /// <returns>Словарь, где ключ — ключ запрета, а значение — его отображаемое имя.</returns>
    Dictionary<string, string> GetAllProhibitionKeys();

    /// <summary>
    /// Получает отображаемый порядок для модуля программы.
    /// </summary>
    /// <param name="module">Имя модуля.</param>
    /// <returns>Порядок отображения модуля.</returns>
    int GetModuleDisplayOrder(string module);

    /// <summary>
    /// Получает текущее значение ключа запрета.
    /// </summary>
    /// <param name="prohibitionKey">Ключ запрета.</param>
    /// <returns>Текущее значение или null, если ключ не найден.</returns>
    string? GetProhibitionKeySetting(string prohibitionKey);

    /// <summary>
    /// Проверяет, есть ли для указанного ключа запрета исключения.
    /// </summary>
    bool IsProhibitionKeyHasException(string prohibitionKey);
}

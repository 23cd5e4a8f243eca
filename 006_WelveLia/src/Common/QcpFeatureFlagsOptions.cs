namespace WelveLia.Common;

/// <summary>
/// Настройки клиента Feature Flag Server из секции <c>QcpFeatureFlags</c> конфигурации.
/// </summary>
public sealed class QcpFeatureFlagsOptions
{
    /// <summary>
    /// Секция <c>QcpFeatureFlags</c>.
    /// </summary>
    public const string SectionName = "QcpFeatureFlags";

    /// <summary>
    /// Включает загрузку флагов с Feature Flag Server. Выключен по умолчанию.
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>
    /// Базовый адрес сервера флагов (например <c>http://localhost:5175</c>).
    /// </summary>
    public string BaseUrl { get; init; } = string.Empty;

    /// <summary>
    /// API-ключ, передаётся заголовком <c>x-api-key</c>.
    /// </summary>
    public string ApiKey { get; init; } = string.Empty;

    /// <summary>
    /// Окружение, передаётся заголовком <c>x-environment</c>.
    /// </summary>
    public string Environment { get; init; } = string.Empty;

    /// <summary>
    /// Имя клиента, передаётся заголовком <c>x-consumer</c>.
    /// </summary>
    public string Consumer { get; init; } = string.Empty;

    /// <summary>
    /// Период фонового обновления кеша значений флагов, секунд. По умолчанию 60.
    /// </summary>
    public int PollIntervalSeconds { get; init; } = 60;
}

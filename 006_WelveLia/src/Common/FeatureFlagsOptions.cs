namespace WelveLia.Common;

/// <summary>
/// Настройки feature-флагов из секции <c>Features</c> конфигурации.
/// </summary>
public sealed class FeatureFlagsOptions
{
    /// <summary>
    /// Секция <c>Features</c>.
    /// </summary>
    public const string SectionName = "Features";

    /// <summary>
    /// Включает модуль «Распределение». Выключен по умолчанию.
    /// </summary>
    public bool AllocationModule { get; init; }

    /// <summary>
    /// Включает отображение панели «Заблокированные свойства» в правом сайдбаре карты процесса.
    /// Выключен по умолчанию.
    /// </summary>
    public bool BlockedPropertiesPanel { get; init; }

    /// <summary>
    /// Включает модуль «Аналитик процессов». Выключен по умолчанию.
    /// </summary>
    public bool ProcessMiningModule { get; init; }

    /// <summary>
    /// Включает реестр объектов мониторинга тестов. Выключен по умолчанию.
    /// </summary>
    public bool ObjectRepository { get; init; }
}

namespace WelveLia.Common;

/// <summary>
/// Имена определенных модулей, опций и т.д.
/// </summary>
public static class SystemFeatures
{
    /// <summary>
    /// Модуль распределения задач
    /// </summary>
    public const string AllocationModule = "allocation_module";

    /// <summary>
    /// Панель заблокированных свойств
    /// </summary>
    public const string BlockedPropertiesPanel = "blocked_properties_panel";

    /// <summary>
    /// Модуль Process Mining
    /// </summary>
    public const string ProcessMiningModule = "process_mining_module";
    
    
    /// <summary>
    /// Репозиторий объектов
    /// </summary>
    public const string ObjectRepository = "object_repository";
}

using System.ComponentModel;

namespace WelveLia.Domain.Core.Audit.Enums;

/// <summary>
/// EventsLog is obsolete but keeps the value 3. Description holds each log's code string.
/// </summary>
public enum AuditLogType
{
    /// <summary>
    /// Журнал сессий
    /// </summary>
    [Description("SESSIONS_LOG")]
    SessionsLog = 1,

    /// <summary>
    /// Журнал событий безопасности
    /// </summary>
    [Description("SECURITY_LOG")]
    SecurityLog = 2,

    /// <summary>
    /// Журнал событий
    /// </summary>
    [Obsolete("Журнал 'События' был объединен с журнолом 'События ИБ'")]
    [Description("EVENTS_LOG")]
    EventsLog = 3,

    /// <summary>
    /// Журнал вызовов сервисов API
    /// </summary>
    [Description("API_CALLS_LOG")]
    ApiCallsLog = 4,

    /// <summary>
    /// Changes of a task-recorder project's search settings
    /// </summary>
    [Description("SEARCH_SETTINGS_CHANGED_LOG")]
    SearchSettingsChanged = 5
}

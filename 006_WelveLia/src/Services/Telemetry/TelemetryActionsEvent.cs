namespace WelveLia.Services.Telemetry;
/// <summary>
/// Модель события уведомления об обновлении действий телеметрии
/// </summary>
public class TelemetryActionsEvent
{
    /// <summary>
    /// Действия, произведённые пользователем
    /// </summary>
    public ICollection<string> PressedActionNames { get; set; }
}

using WelveLia.Domain.Common.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

/// <summary>
/// ProcessName defaults to null despite its non-nullable type, so the producer must set it.
/// Recipients defaults to an empty list, and IsApproved may be null.
/// </summary>
public class ApprovalNotificationQueueDto
{
    /// <summary>
    /// Тип уведомления: кому оно предназначено
    /// </summary>
    public ApprovalNotificationType NotificationType { get; set; }
    /// <summary>
    /// Id процесса
    /// </summary>
    public Guid ProcessId { get; set; }
    /// <summary>
    /// Имя процесса
    /// </summary>
    public string ProcessName { get; set; } = null!;
    /// <summary>
    /// Id пользователя-инициатора
    /// </summary>
    public Guid? InitiatorUserId { get; set; }
    /// <summary>
    /// Всем ли согласовывающим согласовать
    /// </summary>
    public bool? IsApproved { get; set; }
    /// <summary>
    /// Имя хоста приложения
    /// </summary>
    public string? HttpHostName { get; set; }
    /// <summary>
    /// Список получателей уведомлений
    /// </summary>
    public IEnumerable<Guid> Recipients { get; set; } = new List<Guid>();
}

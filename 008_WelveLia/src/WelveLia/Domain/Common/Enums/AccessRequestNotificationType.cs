namespace WelveLia.Domain.Common.Enums;

/// <summary>
/// Типы access-request нотификаций и писем.
/// </summary>
public enum AccessRequestNotificationType
{
    /// <summary>
    /// Новый запрос на доступ
    /// </summary>
    AccessRequestCreate = 1,
    
    /// <summary>
    /// Запрос на доступ одобрен
    /// </summary>
    AccessRequestApprove = 2,
    
    /// <summary>
    /// Запрос на доступ отклонён
    /// </summary>
    AccessRequestReject = 3
}

namespace WelveLia.Domain.Common.Enums;

/// <summary>
/// Типы approval-нотификаций и писем.
/// Используется как общий шаг event-driven пайплайна.
/// </summary>
public enum ApprovalNotificationType
{
    /// <summary>
    /// Изменилось состояние регламента
    /// </summary>
    CHANGED_APPROVAL_STATE = 1,

    /// <summary>
    /// Добавили со-редактора регламента
    /// </summary>
    ADDED_CO_EDITOR = 2,

    /// <summary>
    /// Удалили со-редактора регламента
    /// </summary>
    REMOVED_CO_EDITOR = 3,

    /// <summary>
    /// Добавили согласующего
    /// </summary>
    ADDED_APPROVER = 4,

    /// <summary>
    /// Удалили согласующего
    /// </summary>
    REMOVED_APPROVER = 5,

    /// <summary>
    /// Перевод регламента в правки
    /// </summary>
    MOVED_TO_REVISION = 6,

    /// <summary>
    /// Согласующий проголосовал в процессе согласования
    /// </summary>
    VOTE_GIVEN = 7,

    /// <summary>
    /// Тебе требуется проголосовать в процессе согласования
    /// </summary>
    VOTE_WAITING = 8,

    /// <summary>
    /// Регламент опубликован
    /// </summary>
    PUBLISHED = 9,
}

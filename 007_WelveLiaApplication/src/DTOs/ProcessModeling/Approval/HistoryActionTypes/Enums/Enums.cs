namespace WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes.Enums;

/// <summary>
/// Тип решения (одобрено / отклонено) — для ДВИГАТЕЛЬНОЙ аудит-истории.
/// Полностью отдельно от <see cref="HistoryActionTypes.ActionType"/>,
/// который относится только к UI-ленте комментариев.
/// </summary>
public enum HistoryDecisionType
{
    /// <summary>Согласовано.</summary>
    Approved = 1,
    /// <summary>Отклонено.</summary>
    Rejected = 2
}

/// <summary>
/// Признак, что обработка этапа началась или завершена — для ДВИГАТЕЛЬНОЙ аудит-истории.
/// Отклонение в эту категорию НЕ входит (оно фиксируется через <see cref="HistoryDecisionType.Rejected"/>).
/// Полностью отдельно от <see cref="HistoryActionTypes.ActionType"/>.
/// </summary>
public enum StageActionType
{
    /// <summary>Обработка этапа началась.</summary>
    Started = 1,
    /// <summary>Обработка этапа завершена.</summary>
    Completed = 2
}

using WelveLia.Shared.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes
{
    /// <summary>
    /// Пейлоуд изменения статуса согласования/проекта
    /// </summary>
    /// <param name="newStatus">Новый статус</param>
    public class StatusChangedPayload(ApprovalState newStatus) : HistoryActionPayload
    {
        /// <summary>
        /// Новый статус
        /// </summary>
        public ApprovalState NewStatus { get; init; } = newStatus;
    }
}

using WelveLia.Application.DTOs.Core.Identity;

namespace WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes
{
    /// <summary>
    /// Пейлоуд обновления согласующих
    /// </summary>
    public class ApproversUpdatedPayload : HistoryActionPayload
    {
        /// <summary>
        /// Измененные состояния согласующих, сведенные к факту добавления, удаления и так далее
        /// </summary>
        public IEnumerable<ApproverHistoryChange> ApproversChanges { get; set; }
        /// <summary>
        /// Создает пейлоуд обновления согласующих
        /// </summary>
        /// <param name="approversChanges">Измененные состояния согласующих, сведенные к факту добавления, удаления и так далее</param>
        public ApproversUpdatedPayload(IEnumerable<ApproverHistoryChange> approversChanges)
        {
            // The sequence is stored as passed, with no copy and no null check. A lazy query
            // passed here runs again on every enumeration, for example each time the payload is
            // serialized, so later changes to its source show up in the history entry. Pass an
            // array or list when the entry must keep the state at the moment of the change.
            ApproversChanges = approversChanges;
        }
    }

    /// <summary>
    /// Состояние согласующего при отправке в историю
    /// </summary>
    /// <param name="approver">Краткая информация согласующего</param>
    /// <param name="changeType">Тип изменения</param>
    /// <param name="addedDeputies">Добавленные зам. согласующего</param>
    /// <param name="removedDeputies">Удаленные зам. согласующего</param>
    public class ApproverHistoryChange(
        ShortUserDto approver,
        ApproverChangeType changeType,
        ShortUserDto[]? addedDeputies = null,
        ShortUserDto[]? removedDeputies = null)
    {
        /// <summary>
        /// Краткая информация согласующего
        /// </summary>
        public ShortUserDto Approver { get; set; } = approver;
        /// <summary>
        /// Тип изменения
        /// </summary>
        public ApproverChangeType ChangeType { get; set; } = changeType;
        /// <summary>
        /// Добавленные зам. согласующего
        /// </summary>
        public ShortUserDto[] AddedDeputies { get; set; } = addedDeputies ?? [];
        /// <summary>
        /// Удаленные зам. согласующего
        /// </summary>
        public ShortUserDto[] RemovedDeputies { get; set; } = removedDeputies ?? [];
    }
}

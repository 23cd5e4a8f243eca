using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Application.Interfaces.ProcessModeling.Approval;

/// <summary>
/// Интерфейс для работы с процессом согласования (второй слой документа).
/// Координатор - оркестрирует вызовы специализированных сервисов.
/// </summary>
public interface IApprovalProcessService
{
    /// <summary>
    /// Moves the approval process one state on, using the transition in the request. The token is
    /// optional here but required on the read and vote methods.
    /// </summary>
    Task MoveToNextStateAsync(StateTransitionRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the run view of the approval process identified by processId.
    /// </summary>
    Task<ApprovalProcessRunDto> GetRunApprovalProcessAsync(Guid processId, CancellationToken cancellationToken);

    /// <summary>
    /// Records one approver's vote. A false isApproved records a rejection, and the comment is
    /// stored with either outcome.
    /// </summary>
    Task RecordVoteAsync(Guid processId, Guid approverId, bool isApproved, string comment, CancellationToken cToken);

    /// <summary>
    /// Changes the approvers of the process. The editor is the user making the change, and
    /// approvals lists the approvers to apply.
    /// </summary>
    Task ModifyApproverAsync(Guid processId, UserDto editor, IEnumerable<ApproverDto> approvals, CancellationToken cancellationToken);

    /// <summary>
    /// Откатывает утверждение к статусу Опубликовано и переводит в состояние "В редактировании" при отмене созданного черновика.
    /// </summary>
    Task RevertToPublishedOnDraftDiscardAsync(Guid mapId, Guid userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Откатывает Published карту в исходное состояние InEditing, когда удаляется черновик на которой осуществлялось редактирование.
    /// </summary>
    Task RevertToInEditingOnDraftDiscardAsync(Guid mapId, Guid userId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Проверяет, является ли указанная ветка веткой согласования (из процесса согласования InEditing).
    /// </summary>
    Task<bool> IsApprovalBranchAsync(Guid mapId, Guid branchId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Приводит процесс согласования к какому-либо состоянию, если были созданы новые черновики.
    /// Можно использовать для приводения процесса согласования к состоянию 'InApproval' при создании новых черновиков,
    /// если текущий процесс согласования Published, или к состоянию 'InEditing', если текущий процесс согласования Completed.
    /// </summary>
    Task ReconcileStateOnDraftCreatedAsync(Guid mapId, Guid userId, CancellationToken cancellationToken = default);
}

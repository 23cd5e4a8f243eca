namespace WelveLia.Application.Interfaces.ProcessModeling.Approval;

/// <summary>
/// Управление публикацией карт (создание черновиков, лайфциклы).
/// </summary>
public interface IApprovalPublicationService
{
    /// <summary>
    /// Публикация версии карты при завершении процесса согласования.
    /// </summary>
    Task PublishMapVersionOnApprovalAsync(Guid mapId, Guid? approvalBranchId, Guid userId, CancellationToken cancellationToken);

    /// <summary>
    /// При возврате процесса согласования в состояние 'В редактировании' создается новый черновик карты.
    /// </summary>
    Task CreateNewDraftOnReturnToEditingAsync(Guid mapId, Guid userId, Guid? parentBranchId, CancellationToken cancellationToken);

    /// <summary>
    /// Удаляет все запланированные задания для указанного процесса согласования и метода.
    /// </summary>
    Task DeleteScheduledJobsAsync(Guid processId, string methodName, Type scheduledJobOwnerType, Guid? stageRunId = null);
}

using WelveLia.Domain.ProcessModeling.Entities.Approval;

namespace WelveLia.Application.Interfaces.ProcessModeling.Approval;

/// <summary>
/// Управление этапами процесса согласования (прогресс этапов, переходы стадий).
/// </summary>
public interface IApprovalStageService
{
    /// <summary>
    /// Запуск следующего этапа процесса согласования.
    /// </summary>
    Task<ApprovalStageRun> StartNextStageAsync(ApprovalProcess process, ApprovalStageRun previousStage, Guid userId, CancellationToken cancellationToken);

    /// <summary>
    /// Проверка, является ли текущий этап последним этапом в процессе согласования.
    /// </summary>
    bool IsLastStage(ApprovalProcess process, ApprovalStageRun currentStage);
    
    /// <summary>
    /// Проверяет, является ли указанный утверждающий последним в последовательном режиме согласования.
    /// </summary>
    bool IsLastApproverInSequential(ApprovalStageRun stageRun);
}

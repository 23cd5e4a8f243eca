namespace WelveLia.Domain.ProcessModeling.Entities.Approval;

/// <summary>
/// Утверждающий на стадии в подчиненной копии процесса
/// </summary>
public class ApprovalApproverRun
{
    public Guid Id { get; set; }

    public Guid ApprovalStageRunId { get; set; }

    public ApprovalStageRun ApprovalStageRun { get; set; }

    /// <summary>
    /// Указывается готов ли утверждающий к работе. Может быть недоступен (командировка, и т д)
    /// </summary> 
    public bool IsActive { get; set; } = true;

    public Guid ApproverId { get; set; }

    public Guid[] Deputies { get; set; } = [];

    /// <summary>
    /// Required, so every initializer must set Order.
    /// </summary>
    public required ushort Order { get; set; }

    /// <summary>
    /// Согласовал?
    /// </summary>
    public bool? HasApproved { get; set; }

    public DateTime? DecisionOn { get; set; }

    /// <summary>
    /// Проверить на необходимость проверки ответа на вопрос
    /// </summary>
    /// <returns></returns>
    public List<Guid> GetWaitingVote()
    {
        // Deputies come first and the approver last; duplicates are kept, so a deputy equal to
        // ApproverId appears twice.
        return [..Deputies, ApproverId];
    }
}

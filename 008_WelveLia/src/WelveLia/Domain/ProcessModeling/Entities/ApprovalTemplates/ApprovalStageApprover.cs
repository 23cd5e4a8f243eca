namespace WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;

public class ApprovalStageApprover
{
    public Guid ApprovalStageId { get; set; }

    public ApprovalStage ApprovalStage { get; set; }

    public Guid ApproverId { get; set; }

    /// <summary>
    /// Порядок в списке утверждающих. Есть 2 варианта: Отображение на UI и в работе система согласования
    /// </summary>
    public ushort Order { get; set; }

    /// <summary>
    /// Deputies is not initialised and stays null until loaded or assigned.
    /// </summary>
    public ICollection<ApprovalStageDeputy> Deputies { get; set; }
}

/*
 * Deputy of one approver in a template stage; the stage and approver ids identify its
 * ApprovalStageApprover.
 */
namespace WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;

public class ApprovalStageDeputy
{
    public Guid ApprovalStageId { get; set; }
    public Guid ApproverId { get; set; }

    public Guid DeputyId { get; set; }

    public ApprovalStageApprover ApprovalStageApprover { get; set; }
}

/*
 * Template stage that ApprovalStageRun instances are copied from: its name, order, approval type,
 * time limit, success rule, abstention handling and approvers. The settings mirror those of
 * ApprovalStageRun. Approvers has no initializer, so it is null unless it is loaded or set. Id
 * gets a new Guid on construction.
 */
using WelveLia.Models.Enums.Approvals;
using WelveLia.Shared.Models.Approvals;

namespace WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;

public class ApprovalStage
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string StageName { get; set; }

    public ApprovalType ApprovalType { get; set; }

    /// <summary>
    /// Определяет порядок выполнения стадий
    /// </summary>
    public required ushort Order { get; set; }

    public bool LimitApprovalTime { get; set; }

    public required bool BanChangeApprovers { get; set; }

    public bool BanChangeApproverDeputies { get; set; }

    public bool AllowVoteChange { get; set; }

    public ApprovalSuccessPrinciple SuccessPrinciple { get; set; }

    public int? PercentageRequired { get; set; }

    public DateTime? EndDateTime { get; set; }

    public AbstainVoteStatus? AbstainVoteStatus { get; set; }

    public Guid ApprovalTemplateId { get; set; }

    public ApprovalTemplate ApprovalTemplate { get; set; }

    public List<ApprovalStageApprover> Approvers { get; set; }
}

using WelveLia.Models.Enums.Approvals;

namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

/// <summary>
///     A stage of an approval run, with its approvers' decisions.
/// </summary>
public sealed class ApprovalStageDitailsDto
{
    public bool IsActive { get; set; }
    public DateTime? EndDateTime { get; set; }
    public List<ApproversRunDitailsDto>? Approvers { get; set; }
    public bool AllowVoteChange { get; set; }
    public bool BanChangeApprovers { get; set; }
    public bool BanChangeApproverDeputies { get; set; }
    public ApprovalType ApprovalType { get; set; }
}

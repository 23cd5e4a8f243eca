using WelveLia.Application.DTOs.Common;
using WelveLia.Shared.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

/// <summary>
///     An approval run with its stages and the users of each approver.
/// </summary>
public sealed class ApprovalProcessWithDetailsDto
{
    public ApprovalState CurrentState { get; set; }
    public List<ApprovalStageDitailsDto>? Stages { get; set; }
    public ResourceLiteDto? Template { get; set; }
    public DateTime? PublishDateTime { get; set; }
    public Guid? ApprovalBranchId { get; set; }
    public bool BanChangeApprovers { get; set; }
    public bool BanChangeApproverDeputies { get; set; }
    public Guid CreatedBy { get; set; }
    public bool IsTemplateEdited { get; set; }
}

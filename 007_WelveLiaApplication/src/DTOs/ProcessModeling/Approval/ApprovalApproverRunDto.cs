/*
 * Holds one approver's entry in an approval run: a required order, deputy ids, an active flag and
 * nullable decision fields.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

public sealed class ApprovalApproverRunDto
{
	public Guid ApproverId { get; set; }
	public bool IsActive { get; set; } = true;
	public required ushort Order { get; set; }
	public List<Guid> Deputies { get; set; } = [];
	public bool? HasApproved { get; set; }
	public DateTime? DecisionOn { get; set; }
}

/*
 * Groups an approval process's comments with two separate history lists, stage history and
 * approval history; all three must be set at initialization.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

public sealed class ApprovalProcessCommentsDto
{
	public required IReadOnlyCollection<ApprovalHistoryCommentDto> Comments { get; init; }

	public required IReadOnlyCollection<ApprovalProcessHistoryDto> StagesHistory { get; init; }
	public required IReadOnlyCollection<ApprovalProcessHistoryDto> ApprovalHistory { get; init; }
}

/*
 * Carries an approval process's current state, optional template, publish flag and audit fields,
 * together with its list of history entries.
 */
using WelveLia.Shared.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

public sealed class ApprovalProcessDto
{
    public Guid Id { get; set; }
    public WelveLia.Shared.Enums.ApprovalState CurrentState { get; set; }
    public Guid? ApprovalTemplateId { get; set; }
	public bool PublishImmediately { get; set; }

    public Guid CreatedBy { get; set; }
    public DateTime CreatedOn { get; set; }
    public Guid? LastModifiedBy { get; set; }
    public DateTime? LastModifiedOn { get; set; }

	/// <summary>
	/// Starts as an empty list, so entries can be added without a null check.
	/// </summary>
	public List<ApprovalProcessHistoryDto> Histories { get; set; } = [];
}

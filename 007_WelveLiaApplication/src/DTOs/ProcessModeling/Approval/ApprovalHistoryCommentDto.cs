/*
 * Shapes one approval-history comment for JSON output, with its author, map id, date and typed
 * action payload; whether the author is an approver is computed rather than stored.
 */
using System.Text.Json.Serialization;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes;
using WelveLia.Domain.Common.Converters;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

public sealed class ApprovalHistoryCommentDto
{
	public Guid HistoryId { get; init; }
	public string Text { get; init; }
	public ShortUserDto User { get; init; }
	public Guid MapId { get; init; }
	public DateTime CommentDate { get; init; }

	/// <summary>
	/// Left out of JSON; it only feeds IsApproverComment and defaults to empty, so that flag is
	/// false unless approver ids are supplied.
	/// </summary>
	[JsonIgnore] public IReadOnlyCollection<Guid> ApproverIds { get; init; } = Array.Empty<Guid>();
	public bool IsApproverComment => ApproverIds.Contains(new Guid(User.Id));

	[JsonConverter(typeof(ActionPayloadConverter))]
	public HistoryActionPayload? ApprovalActionPayload { get; init; }
	public ApprovalHistoryActionType ApprovalActionType { get; init; }
}

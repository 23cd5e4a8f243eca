/*
 * Describes one entry in an approval process's history: the action type, who made the change and
 * when, an optional comment and a payload.
 */
using System.Text.Json.Serialization;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes;
using WelveLia.Domain.Common.Converters;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

public sealed class ApprovalProcessHistoryDto
{
    public Guid Id { get; set; }
    public ApprovalHistoryActionType ActionType { get; set; }
    public ShortUserDto ChangedBy { get; set; }
    public string? Comment { get; set; }
    public DateTime ChangedOn { get; set; }
	/// <summary>
	/// The payload is read from and written to JSON through ActionPayloadConverter rather than by
	/// default serialization.
	/// </summary>
	[JsonConverter(typeof(ActionPayloadConverter))]
	public HistoryActionPayload? ActionPayload { get; set; }
}

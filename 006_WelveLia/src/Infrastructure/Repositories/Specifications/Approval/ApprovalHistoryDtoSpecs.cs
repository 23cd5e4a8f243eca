using Ardalis.Specification;
using Newtonsoft.Json;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Infrastructure.Repositories.Specifications.Approval;

/// <summary>History entries of one approval run as DTOs, oldest first.</summary>
public sealed class ApprovalProcessHistoriesDictionaryDtoSpec : Specification<ApprovalProcessHistory, ApprovalProcessHistoryDto>
{
    public ApprovalProcessHistoriesDictionaryDtoSpec(Guid approvalProcessId)
    {
        Query.Where(h => h.ApprovalProcessId == approvalProcessId).OrderBy(h => h.ChangedOn);
        Query.Select(h => ApprovalHistoryDtoMapper.ToHistoryDto(h));
    }
}

/// <summary>One history entry as a comment, with the approvers of its run.</summary>
public sealed class ApprovalHistoryCommentSpec : Specification<ApprovalProcessHistory, ApprovalHistoryCommentDto>
{
    public ApprovalHistoryCommentSpec(Guid historyId)
    {
        Query.Where(h => h.Id == historyId);
        Query.Select(h => ApprovalHistoryDtoMapper.ToCommentDto(h, h.ApprovalProcess.MapId,
            h.ApprovalProcess.StageRuns.SelectMany(s => s.Approvers).Select(a => a.ApproverId).ToList()));
    }
}

/// <summary>
/// The comments, stage entries and other entries of a map's approval run, each oldest first.
/// </summary>
public sealed class ApprovalProcessCommentsSpec : Specification<ApprovalProcess, ApprovalProcessCommentsDto>
{
    private static readonly ApprovalHistoryActionType[] StageActions =
        [ApprovalHistoryActionType.StageStarted, ApprovalHistoryActionType.StageCompleted, ApprovalHistoryActionType.StageApprovalDateExpired];

    public ApprovalProcessCommentsSpec(Guid mapId)
    {
        Query.Where(ap => ap.MapId == mapId);
        Query.Select(ap => new ApprovalProcessCommentsDto
        {
            Comments = ap.Histories.Where(h => h.Comment != null && h.Comment != "").OrderBy(h => h.ChangedOn)
                .Select(h => ApprovalHistoryDtoMapper.ToCommentDto(h, ap.MapId,
                    ap.StageRuns.SelectMany(s => s.Approvers).Select(a => a.ApproverId).ToList())).ToList(),
            StagesHistory = ap.Histories.Where(h => StageActions.Contains(h.ActionType)).OrderBy(h => h.ChangedOn)
                .Select(h => ApprovalHistoryDtoMapper.ToHistoryDto(h)).ToList(),
            ApprovalHistory = ap.Histories.Where(h => !StageActions.Contains(h.ActionType)).OrderBy(h => h.ChangedOn)
                .Select(h => ApprovalHistoryDtoMapper.ToHistoryDto(h)).ToList(),
        });
    }
}

/// <summary>Builds the DTOs on the client from the stored JSON of user and payload.</summary>
internal static class ApprovalHistoryDtoMapper
{
    private static ShortUserDto User(string? json) =>
        json == null ? null! : JsonConvert.DeserializeObject<ShortUserDto>(json)!;

    public static ApprovalProcessHistoryDto ToHistoryDto(ApprovalProcessHistory h) => new()
    {
        Id = h.Id,
        ActionType = h.ActionType,
        ChangedBy = User(h.ChangedBy),
        Comment = h.Comment,
        ChangedOn = h.ChangedOn,
        ActionPayload = ApprovalHistoryPayloadSerializer.DeserializeActionPayload(h.ActionPayloadJson, h.ActionType),
    };

    public static ApprovalHistoryCommentDto ToCommentDto(ApprovalProcessHistory h, Guid mapId, List<Guid> approverIds) => new()
    {
        HistoryId = h.Id,
        Text = h.Comment,
        User = User(h.ChangedBy),
        MapId = mapId,
        CommentDate = h.ChangedOn,
        ApproverIds = approverIds,
        ApprovalActionPayload = ApprovalHistoryPayloadSerializer.DeserializeActionPayload(h.ActionPayloadJson, h.ActionType),
        ApprovalActionType = h.ActionType,
    };
}

/*
 * Declares how approval history is recorded and read. Entries are added for an ApprovalProcess
 * with a user id and a comment, either as a typed action with a payload or as a state change.
 * History is read back per process id, and comments per map id. Single comments can be edited or
 * removed by history id.
 */
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Shared.Enums;

namespace WelveLia.Application.Interfaces.ProcessModeling.Approval;

public interface IApprovalHistoryService
{
    /// <summary>
    /// preloadedUser is optional and follows the token, so a caller that already holds the user's
    /// ShortUserDto can pass it in.
    /// </summary>
    Task AddHistoryAsync(
        ApprovalProcess process,
        ApprovalHistoryActionType actionType,
        HistoryActionPayload actionData,
        Guid userId,
        string comment,
        CancellationToken cancellationToken,
        ShortUserDto? preloadedUser = default);

    Task AddStatusChangeHistoryAsync(
        ApprovalProcess process,
        ApprovalState approvalState,
        Guid userId,
        string comment,
        CancellationToken cancellationToken,
        ShortUserDto? preloadedUser = null);

    /// <summary>
    /// Returns history grouped under string keys, each holding an array of entries.
    /// </summary>
    Task<IDictionary<string, ApprovalProcessHistoryDto[]>> GetProcessHistoryAsync(Guid processId,
        CancellationToken cancellationToken);

    Task<ApprovalProcessCommentsDto> GetApprovalComments(Guid mapId, CancellationToken cancellationToken);

    /// <summary>
    /// Both edit and removal return an ApprovalHistoryCommentDto.
    /// </summary>
    Task<ApprovalHistoryCommentDto> UpdateApprovalComment(Guid historyId, string updatedComment,
        CancellationToken cancelToken);

    Task<ApprovalHistoryCommentDto> RemoveApprovalComment(Guid historyId, CancellationToken cancelToken);
}

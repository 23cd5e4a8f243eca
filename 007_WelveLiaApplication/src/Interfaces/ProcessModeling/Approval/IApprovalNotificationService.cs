/*
 * Declares approval notifications: a hook after a process changes state, notices to a stage's
 * approvers, a vote notice, and a general send to a set of user ids.
 */
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Shared.Enums;

namespace WelveLia.Application.Interfaces.ProcessModeling.Approval;

public interface IApprovalNotificationService
{
    /// <summary>
    /// Both states and the initiator are nullable. publishImmediately is required, with no default.
    /// </summary>
    Task HandlePostStateChangeAsync(
        ApprovalProcess process,
        ApprovalState? newState,
        ApprovalState? oldState,
        Guid? initiatorId,
        bool publishImmediately,
        CancellationToken cancellationToken);

    Task NotifyApproversForCurrentStageAsync(
        ApprovalProcess process,
        ApprovalStageRun stage,
        Guid? initiatorUserId,
        CancellationToken cancellationToken);

    Task SendVoteGivenNotificationAsync(
        Guid processId,
        ApprovalProcess process,
        Guid approverId,
        bool isApproved,
        CancellationToken cancellationToken);

    /// <summary>
    /// The only member here without a CancellationToken. initiatorUserId and isApproval default to
    /// null and false.
    /// </summary>
    Task SendNotificationAsync(
        ApprovalNotificationType notificationType,
        IEnumerable<Guid> toUsers,
        ApprovalProcess process,
        Guid? initiatorUserId = null,
        bool isApproval = false);
}

/*
 * Compares a stage's existing approver runs with a new ordered approver list and sorts each
 * difference into added, removed, moved or deputy-updated approvers. Detect first builds the
 * resulting approver set from the voted runs plus fresh runs for new entries, then classifies
 * changes against that set. It also gathers every user id involved and one history tuple per
 * change, all returned in one record with two summary flags.
 */
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using HistoryActionTypes = WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes;
using WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Shared.Extensions;

namespace WelveLia.Services.ProcessModeling.Approval;

/// <summary>
/// Implements logic for determining and handling changes to the approvers and their deputies.
/// </summary>
internal static class ApproverChangeDetector
{
    internal static DetectedChanges Detect(List<ApprovalApproverRun> votedApprovers, List<ApprovalApproverRun> nonVotedApprovers, List<ApproverDto> sortedNewApprovals, Guid stageRunId, bool isSequential)
    {
        // Collects each approver and deputy id involved in any change, without duplicates.
        var allAffectedUserIds = new HashSet<Guid>();

        var historyActions = new List<(Guid userId, HistoryActionTypes.ApproverChangeType changeType, IEnumerable<Guid>? addedDeputies, IEnumerable<Guid>? removedDeputies)>();

        // Copied so voted runs lead the result list without modifying the caller's list.
        var addedApprovers = votedApprovers.ToList();

        // An entry matching a voted approver is dropped, so that approver keeps its existing run;
        // every other entry gets a fresh run id, even if it already had a pending run.
        var newNonVotedRuns = sortedNewApprovals
            .Where(a => votedApprovers.All(va => va.ApproverId != a.Id))
            .Select(a => new ApprovalApproverRun
            {
                Id = Guid.NewGuid(),
                ApprovalStageRunId = stageRunId,
                ApproverId = a.Id,
                Deputies = a.Deputies?.ToArray() ?? [],
                Order = a.Order,
                IsActive = true,
            })
            .ToList();

        addedApprovers.AddRange(newNonVotedRuns);

        // Approvers in neither input list are the new ones; in practice these are the new runs
        // with no earlier pending run.
        var addedNvaApprovers = addedApprovers
                .Where(x => nonVotedApprovers.All(nva => nva.ApproverId != x.ApproverId)
                            && votedApprovers.All(nva => nva.ApproverId != x.ApproverId)
                        )
                .ToList();

        foreach (var approver in addedNvaApprovers)
        {
            allAffectedUserIds.Add(approver.ApproverId);

            foreach (var deputyId in approver.Deputies)
            {
                allAffectedUserIds.Add(deputyId);
            }

            // For an added approver, its whole deputy list is recorded as added deputies.
            historyActions.Add((approver.ApproverId, HistoryActionTypes.ApproverChangeType.Added, approver.Deputies, null));
        }

        // A pending run counts as removed when no new run carries its approver id; for example,
        // old pending {P, Q} and new list {Q, R} marks P as removed.
        var removedNvaApprovers = nonVotedApprovers
            .Where(nva =>
                newNonVotedRuns.All(nvca => nvca.ApproverId != nva.ApproverId)
            )
            .ToList();

        foreach (var approver in removedNvaApprovers)
        {
            allAffectedUserIds.Add(approver.ApproverId);

            historyActions.Add((approver.ApproverId, HistoryActionTypes.ApproverChangeType.Removed, null, null));
        }

        // Matching is by approver id only, so an approver that was both moved and had its deputies
        // changed appears in both Moved and UpdatedDeputies.
        var movedNvaApprovers = addedApprovers
                        .Where(nva => nonVotedApprovers.Any(x => x.ApproverId == nva.ApproverId && x.Order != nva.Order))
                        .ToList();

        foreach (var approver in movedNvaApprovers)
        {
            allAffectedUserIds.Add(approver.ApproverId);

            historyActions.Add((approver.ApproverId, HistoryActionTypes.ApproverChangeType.Moved, null, null));
        }

        var updatedDeputies = new List<DeputyChange>();

        // The membership test catches new deputies and the length test catches pure removals: old
        // [A, B] to new [A, C] matches on C, while old [A, B] to new [A] matches on length.
        var changedApprovals = addedApprovers.Where(x => nonVotedApprovers.Any(nva =>
                                                                    nva.ApproverId == x.ApproverId
                                                                    && (
                                                                        x.Deputies.Any(d => !nva.Deputies.Contains(d))
                                                                        || x.Deputies.Length != nva.Deputies.Length
                                                                    )
                                                                    )
                                                        ).ToArray();

        foreach (var changedApproval in changedApprovals)
        {
            var originalApproval = nonVotedApprovers.FirstOrDefault(nva => nva.ApproverId == changedApproval.ApproverId);

            if (originalApproval is not null)
            {
                var originalDeputies = originalApproval.Deputies?.ToList() ?? [];
                var currentDeputies = changedApproval.Deputies?.ToList() ?? [];

                // Except treats the lists as sets, so old [A, B] and new [A, C] give added [C] and
                // removed [B].
                var addedDeputies = currentDeputies.Except(originalDeputies).ToList();

                var removedDeputies = originalDeputies.Except(currentDeputies).ToList();

                updatedDeputies.Add(new DeputyChange(changedApproval, originalApproval, addedDeputies, removedDeputies));

                allAffectedUserIds.Add(changedApproval.ApproverId);

                foreach (var deputyId in addedDeputies)
                {
                    allAffectedUserIds.Add(deputyId);
                }

                foreach (var deputyId2 in removedDeputies)
                {
                    allAffectedUserIds.Add(deputyId2);
                }

                historyActions.Add((changedApproval.ApproverId, HistoryActionTypes.ApproverChangeType.Updated, addedDeputies, removedDeputies));
            }
        }

        return new DetectedChanges(addedNvaApprovers, removedNvaApprovers, movedNvaApprovers, updatedDeputies, addedApprovers, newNonVotedRuns, allAffectedUserIds, historyActions);
    }

    internal sealed record DeputyChange(
        ApprovalApproverRun Approver,
        ApprovalApproverRun OriginalApprover,
        IReadOnlyList<Guid> AddedDeputies,
        IReadOnlyList<Guid> RemovedDeputies);

    /// <summary>
    /// ResultApprovers holds voted runs first, then the new runs in the order of
    /// sortedNewApprovals.
    /// </summary>
    internal sealed record DetectedChanges(
        IReadOnlyList<ApprovalApproverRun> Added,
        IReadOnlyList<ApprovalApproverRun> Removed,
        IReadOnlyList<ApprovalApproverRun> Moved,
        IReadOnlyList<DeputyChange> UpdatedDeputies,
        List<ApprovalApproverRun> ResultApprovers,
        IReadOnlyList<ApprovalApproverRun> NewNonVotedRuns,
        HashSet<Guid> AllAffectedUserIds,
        IReadOnlyList<(Guid userId, HistoryActionTypes.ApproverChangeType changeType, IEnumerable<Guid>? addedDeputies, IEnumerable<Guid>? removedDeputies)> HistoryActions)
    {
        public bool HasApproverChanges => Added.Count + Removed.Count + Moved.Count > 0;

        /// <summary>
        /// Checks the computed deputy lists rather than UpdatedDeputies.Count, so a change that
        /// differs only in duplicates, such as [A, A] to [A], leaves this false.
        /// </summary>
        public bool HasDeputyChanges => UpdatedDeputies.Any(d => d.AddedDeputies.Count > 0 || d.RemovedDeputies.Count > 0);
    }
}

using System;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Resolves the <see cref="ApprovalState"/> for a branch being updated,
/// based on branch type, publication state, approval status, and user role.
/// </summary>
internal static class BranchApprovalStateResolver
{
    /// <summary>
    /// Determines the new <see cref="ApprovalState"/> for a branch after an update.
    /// </summary>
    /// <param name="isDraftBranch">Whether the branch is a draft (editing) branch.</param>
    /// <param name="isPublishedVersionApproved">Whether the published version is ApprovedPublished.</param>
    /// <param name="wasPublished">Whether the published version's <c>WasPublished</c> flag is set.</param>
    /// <param name="currentApprovalState">Current approval state of this branch.</param>
    /// <param name="approvalBranchId">The approval branch guid on the published version.</param>
    /// <param name="branchId">The current branch guid being updated.</param>
    /// <param name="isApprovalEnabled">Whether approval governance is enabled for the map.</param>
    /// <returns>The resolved new approval state, or <c>null</c> if no change is needed.</returns>
    internal static ApprovalState? Resolve(
        bool isDraftBranch,
        bool isPublishedVersionApproved,
        bool wasPublished,
        ApprovalState? currentApprovalState,
        Guid? approvalBranchId,
        Guid branchId,
        bool isApprovalEnabled)
    {
        // For a non-draft branch the state changes only when the published version is approved.
        if (!isDraftBranch)
        {
            if (!isPublishedVersionApproved)
                return null;

            // This flag wins over whatever state the branch already has.
            if (wasPublished)
                return ApprovalState.Published;

            // These three states are kept as they are.
            if (currentApprovalState is ApprovalState.ReadyForPublication
                or ApprovalState.Published
                or ApprovalState.ScheduledPublication)
            {
                return currentApprovalState;
            }

            // A branch with no state yet becomes Published; any other state becomes
            // ReadyForPublication.
            return currentApprovalState is null
                ? ApprovalState.Published
                : ApprovalState.ReadyForPublication;
        }

        // A draft that is the approval branch keeps its state. A null approval branch id never
        // equals branchId.
        if (approvalBranchId == branchId)
            return currentApprovalState;

        // Other drafts go to InEditing only when approval is enabled; null means no change.
        return isApprovalEnabled ? ApprovalState.InEditing : null;
    }
}

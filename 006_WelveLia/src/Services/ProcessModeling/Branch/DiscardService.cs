/*
 * Discards a draft branch of a map. A single unit-of-work transaction locks the branch and the
 * analytic tree, checks that the branch is a live, unpublished draft whose discard is allowed,
 * soft-deletes it, drops its pending projections and reconciles analytic links against a fallback
 * branch. Only after the commit does it adjust approval state and send a real-time notification.
 * Both of those steps log and swallow their own errors, so they never undo a committed discard.
 * Any failure before the commit rolls back the transaction and rethrows.
 */
using WelveLia.Application.Exceptions;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.EventSourcing.Versioning;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.Core.Identity;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Application.Exceptions.Branch;
using WelveLia.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace WelveLia.Services.ProcessModeling.Branch;

/// <summary>
/// Discards a draft branch.
/// </summary>
public class DiscardService
{
    private readonly IBranchMetadataStore _branchStore;
    private readonly IPublishedVersionRepository _publishedVersionRepository;
    private readonly ISignalRNotificationService _signalRService;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IUserQueryService _userQueryService;
    private readonly IApprovalProcessService _approvalProcessService;
    private readonly ISettingsService _settingsService;
    private readonly IAnalyticLinkReconciler _analyticLinkReconciler;
    private readonly ITreeMaterializerService _tree;
    private readonly ILogger<DiscardService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="DiscardService"/> class.
    /// </summary>
    public DiscardService(
        IBranchMetadataStore branchStore,
        IPublishedVersionRepository publishedVersionRepository,
        ISignalRNotificationService signalRService,
        IUnitOfWork unitOfWork,
        IUserQueryService userQueryService,
        IApprovalProcessService approvalProcessService,
        ISettingsService settingsService,
        IAnalyticLinkReconciler analyticLinkReconciler,
        ITreeMaterializerService tree,
        ILogger<DiscardService> logger)
    {
        _branchStore = branchStore;
        _publishedVersionRepository = publishedVersionRepository;
        _signalRService = signalRService;
        _unitOfWork = unitOfWork;
        _userQueryService = userQueryService;
        _approvalProcessService = approvalProcessService;
        _settingsService = settingsService;
        _analyticLinkReconciler = analyticLinkReconciler;
        _tree = tree;
        _logger = logger;
    }

    /// <summary>
    /// Discards a draft branch for the specified map.
    /// </summary>
    /// <param name="mapId">The map identifier.</param>
    /// <param name="branchId">The draft branch identifier.</param>
    /// <param name="userId">The user performing the discard operation.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The discard result.</returns>
    public async Task<DiscardResult> DiscardDraftAsync(Guid mapId, Guid branchId, Guid userId, CancellationToken ct = default)
    {
        // Every check and write up to the commit runs inside this transaction, so a rejected check
        // or a failed write is undone by the rollback in the catch block.
        await _unitOfWork.BeginTransactionAsync(ct);

        try
        {
            // The branch and analytic tree locks are taken before any state is read, so the checks
            // and the writes that follow all run while these locks are held.
            await _unitOfWork.LockBranchAsync(branchId, ct);
            await _tree.AcquireAnalyticTreeLockAsync(ct);

            var branch = await _branchStore.GetBranchInfoAsync(branchId, ct);

            var isPublished = await _branchStore.IsBranchPublishedAsync(branchId, ct);
            if (isPublished)
            {
                _logger.LogWarning("Cannot discard published branch {BranchId}.", branchId);
                throw new ConflictException("Cannot discard a published branch.");
            }

            // The draft list is also reused below for the other-drafts test. A branch id that is
            // not in this map's draft list is reported as not found rather than as a conflict.
            var allDrafts = await _branchStore.GetAllDraftBranchesAsync(mapId, ct);
            if (!allDrafts.Any(draft => draft.Id == branchId))
            {
                _logger.LogWarning("Draft branch {BranchId} is not a live draft of map {MapId}.", branchId, mapId);
                throw new BranchNotFoundException(branchId);
            }

            var publishedVersions = await _publishedVersionRepository.GetPublishedVersionsAsync(mapId, ct);
            // A null collection from the repository is treated the same as an empty one, meaning
            // the map has no published versions.
            var mapHasPublishedVersions = publishedVersions != null && publishedVersions.Any();

            // With no published version, a map must keep at least one draft. For example, a map
            // with this draft alone is refused, while a map with two drafts lets this one go.
            if (!mapHasPublishedVersions)
            {
                var hasOtherDrafts = allDrafts.Any(draft => draft.Id != branchId);

                if (!hasOtherDrafts)
                {
                    _logger.LogWarning(
                        "Cannot discard draft branch {BranchId} for map {MapId}: no published versions exist and no other drafts. Use map deletion.",
                        branchId,
                        mapId);
                    throw DraftDiscardNotAllowedException.OnlyDraftWithoutPublishedVersions();
                }
            }

            // With approval disabled, only the latest draft may be discarded. With approval
            // enabled, this restriction is skipped.
            var isApprovalEnabled = await _settingsService.IsApprovalEnabled(ct);
            if (!isApprovalEnabled)
            {
                var isLatestDraft = await _branchStore.IsLatestDraftBranchAsync(mapId, branchId, ct);
                if (!isLatestDraft)
                {
                    _logger.LogWarning(
                        "Cannot discard draft branch {BranchId} for map {MapId}: it is not the latest draft branch.",
                        branchId,
                        mapId);
                    throw DraftDiscardNotAllowedException.NotLatestDraftBranch();
                }
            }

            // The branch is marked deleted with the acting user recorded, not removed. The
            // fallback lookup below reads its info again inside the same transaction.
            await _branchStore.MarkBranchAsDeletedAsync(branchId, userId, ct);
            await _unitOfWork.DeletePendingProjectionsForBranchAsync(branchId, ct);

            // The fallback branch is passed as both branch arguments to the reconciler. When no
            // fallback exists, no link reconciliation happens.
            var fallbackBranchId = await DetermineFallbackBranchAsync(mapId, branchId, ct);
            if (fallbackBranchId != null)
            {
                await _analyticLinkReconciler.ReconcileAsync(mapId, fallbackBranchId.Value, fallbackBranchId.Value, null, ct);
            }

            // The commit happens before the approval and notification steps, so their outcome
            // cannot roll back the discard.
            await _unitOfWork.CommitTransactionAsync(ct);
            _logger.LogInformation("Draft branch {BranchId} for map {MapId} discarded.", branchId, mapId);

            await RevertApprovalIfNeededAsync(mapId, branchId, userId, ct);
            await SendDraftDiscardedEventAsync(mapId, branchId, userId, ct);

            return new DiscardResult
            {
                MapId = mapId,
                DeletedBranchId = branchId
            };
        }
        catch (Exception ex)
        {
            // Rollback runs for any exception raised before the return, including the check
            // rejections above, and the original exception is then rethrown to the caller.
            await _unitOfWork.RollbackTransactionAsync(ct);
            _logger.LogError(ex, "Failed to discard draft branch {BranchId} for map {MapId}", branchId, mapId);
            throw;
        }
    }

    /// <summary>
    /// Drafts are read again after the commit. If none remain, the map's approval state reverts to
    /// published. Otherwise it reverts to in-editing only when the discarded branch was the
    /// approval branch. Errors are logged and not rethrown.
    /// </summary>
    private async Task RevertApprovalIfNeededAsync(Guid mapId, Guid discardedBranchId, Guid userId, CancellationToken ct)
    {
        try
        {
            var remainingDrafts = await _branchStore.GetAllDraftBranchesAsync(mapId, ct);
            if (!remainingDrafts.Any())
            {
                await _approvalProcessService.RevertToPublishedOnDraftDiscardAsync(mapId, userId, ct);
                return;
            }

            var wasApprovalBranch = await _approvalProcessService.IsApprovalBranchAsync(mapId, discardedBranchId, ct);
            if (wasApprovalBranch)
            {
                await _approvalProcessService.RevertToInEditingOnDraftDiscardAsync(mapId, userId, ct);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to revert approval state after draft discard for map {MapId}", mapId);
        }
    }

    /// <summary>
    /// A missing user raises NotFoundException, which the local catch logs, so no event is sent.
    /// The display name falls back to the user's Name. Clients are pointed at the latest published
    /// version number and its source branch, and that branch may be null.
    /// </summary>
    private async Task SendDraftDiscardedEventAsync(Guid mapId, Guid branchId, Guid userId, CancellationToken ct)
    {
        try
        {
            var user = await _userQueryService.GetUserByIdAsync(userId.ToString(), ct) ?? throw new NotFoundException("User not found.");
            var latestVersionNumber = await _publishedVersionRepository.GetLatestPublishedVersionNumberAsync(mapId, ct);
            var latestVersion = await _publishedVersionRepository.GetByPublishedVersionNumberAsync(mapId, latestVersionNumber, ct);
            await _signalRService.DraftDiscardedEvent(
                mapId: mapId,
                discardedBranchId: branchId,
                discardedUserId: userId,
                discardedUserDisplayName: user.DisplayName ?? user.Name,
                switchToBranchId: latestVersion?.SourceBranchId,
                switchToVersionNumber: latestVersionNumber,
                cancellationToken: ct);

            _logger.LogInformation(
                "Draft discarded event sent for map {MapId}, branch {BranchId}. Users should switch to version {VersionNumber}.",
                mapId,
                branchId,
                latestVersionNumber);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send draft discarded event for map {MapId}", mapId);
        }
    }

    /// <summary>
    /// Picks the branch whose analytic links should be restored. An undeleted parent branch comes
    /// first. Otherwise it uses the source branch of the latest published version, and otherwise
    /// null. For example, if the parent is deleted and the latest version is 3, the result is
    /// version 3's source branch.
    /// </summary>
    private async Task<Guid?> DetermineFallbackBranchAsync(Guid mapId, Guid discardedBranchId, CancellationToken ct)
    {
        var branch = await _branchStore.GetBranchInfoAsync(discardedBranchId, ct);
        if (branch?.ParentBranchId != null)
        {
            var parent = await _branchStore.GetBranchInfoAsync(branch.ParentBranchId.Value, ct);
            // This pattern matches only a non-null parent whose DeletedBy is null, so a missing or
            // soft-deleted parent falls through to the published-version lookup.
            if (parent is { DeletedBy: null })
                return parent.Id;
        }

        var latestVersionNumber = await _publishedVersionRepository.GetLatestPublishedVersionNumberAsync(mapId, ct);
        // A latest version number of zero or below is treated as no published version, giving a
        // null fallback.
        if (latestVersionNumber > 0)
        {
            var latestVersion = await _publishedVersionRepository.GetByPublishedVersionNumberAsync(mapId, latestVersionNumber, ct);
            return latestVersion?.SourceBranchId;
        }

        return null;
    }
}

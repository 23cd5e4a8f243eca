using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
///     Map permissions service implementation.
///     Computes permissions based on:
///     - Resource roles (Owner/Editor/Viewer)
///     - Approval process state
///     - Branch type (Draft/Published)
///     - User approver status
/// </summary>
public sealed class MapPermissionsService(
    PSDatabaseContext dbContext,
    IAccessEvaluationService accessEvaluationService,
    IApprovalProcessQueryFacade approvalProcessQueryFacade,
    ISettingsService settingsService,
    IBranchMetadataStore branchMetadataStore,
    ISignalRNotificationService signalRService,
    ISystemStaticRulesService staticRulesService,
    ILogger<MapPermissionsService> logger) : IMapPermissionsService
{
    /// <summary>
    ///     Compute all permission flags for a Map context.
    /// </summary>
    public async Task<MapPermissionsDto> ComputePermissionsAsync(
        Guid mapId,
        Guid branchId,
        UserDto user,
        CancellationToken cancellationToken = default)
    {
        logger.LogDebug(
            "Computing permissions for Map {MapId}, Branch {BranchId}, User {UserId}",
            mapId,
            branchId,
            user.Id);

        // Get user's access role for the map
        var accessRole = await GetUserAccessRoleAsync(user, mapId, cancellationToken);

        // If no access, return no permissions
        if (accessRole == null) return CreateNoAccessPermissions();

        // Get branch info
        var branchInfo = await dbContext.Branches
            .AsNoTracking()
            .Include(b => b.PublishedVersion)
            .FirstOrDefaultAsync(b => b.Id == branchId, cancellationToken);

        // A missing branch and a soft-deleted one (DeletedOn set) both yield the same all-false
        // result as having no role, so callers cannot tell these cases apart from the result.
        if (branchInfo is not { DeletedOn: null })
        {
            logger.LogWarning("Branch {BranchId} not found or deleted", branchId);
            return CreateNoAccessPermissions();
        }

        // A branch counts as a draft exactly when it has no published version. Once published,
        // every edit, publish and take-to-editing flag below is false, whatever the role.
        var isDraftBranch = branchInfo.PublishedVersion == null;
        // The && short-circuits, so the metadata store is only queried for draft branches;
        // published branches get false without a lookup.
        var isLatestDraftBranch = isDraftBranch &&
                                  await branchMetadataStore.IsLatestDraftBranchAsync(mapId, branchId,
                                      cancellationToken);

        // Get approval context
        var isApprovalEnabled = await settingsService.IsApprovalEnabled(cancellationToken);

        var approvalEntity = await approvalProcessQueryFacade.GetApprovalProcessWithAccessAsync(
            mapId,
            user.Id,
            new Dictionary<string, UserLiteDto>(),
            cancellationToken);

        // The state is null when the map has no approval process. With approval enabled, null
        // blocks canvas editing and approving but allows take-to-editing, because null != Editing.
        var approvalState = approvalEntity.ApprovalProcess?.CurrentState;
        var isApprover = approvalEntity.IsAllowToApprove;

        // Compute individual permissions
        var hasAdminAccess = accessRole.Value.HasFlag(AccessRole.Owner);
        // HasFlag tests bits, so a role value combining several AccessRole flags passes every
        // check whose bits it contains.
        var hasEditAccess = accessRole.Value.HasFlag(AccessRole.Editor);

        // Edit canvas/properties: Owner AND latest Draft branch AND (approval disabled OR state is Editing)
        var canEditCanvas = hasAdminAccess && isDraftBranch && isLatestDraftBranch && (!isApprovalEnabled ||
                                                                                       approvalState == ApprovalState
                                                                                           .InEditing);
        // Change level: Owner AND latest Draft branch AND level change allowed by the approval process
        var canChangeLevel = hasAdminAccess && isDraftBranch && isLatestDraftBranch && approvalEntity
            .IsAllowToChangeLevel;

        // Comments: Allowed for Editor OR approver
        var canAddComments = hasEditAccess || isApprover;
        // Resolving comments uses the same rule as adding them, so an approver without Editor
        // access can still resolve comments.
        var canResolveComments = hasEditAccess || isApprover;

        // Approve: Only approver AND approval enabled AND state is InReview or Approved
        var canApprove = isApprover && isApprovalEnabled &&
                         approvalState is ApprovalState.InReview or ApprovalState.Approved;

        // Take to Editing: Owner AND Draft branch AND latest draft branch AND approval enabled AND state is not Editing
        var canTakeToEditing = hasAdminAccess && isDraftBranch && isLatestDraftBranch && isApprovalEnabled &&
                               approvalState != ApprovalState.InEditing;

        // Publish: Owner AND Draft branch AND latest draft branch AND (approval disabled OR state is Approved)
        var canPublish = hasAdminAccess && isDraftBranch && isLatestDraftBranch && (!isApprovalEnabled || approvalState is ApprovalState.Approved) &&
                         isLatestDraftBranch;

        // Creating a variant depends only on the Owner flag, not on branch type or approval state,
        // so it stays allowed on published branches.
        var canCreateVariant = hasAdminAccess;

        // CanEditProperties always mirrors CanEditCanvas. Both flags must change together unless
        // the rules are split.
        var permissions = new MapPermissionsDto
        {
            CanView = true, // If we got here, user has some access
            CanEditCanvas = canEditCanvas,
            CanEditProperties = canEditCanvas,
            CanAddComments = canAddComments,
            CanResolveComments = canResolveComments,
            CanApprove = canApprove,
            CanTakeToEditing = canTakeToEditing,
            CanPublish = canPublish,
            CanCreateVariant = canCreateVariant,
            CurrentApprovalState = approvalState,
            IsDraftBranch = isDraftBranch,
            IsLatestDraftBranch = isLatestDraftBranch,
            IsApprovalEnabled = isApprovalEnabled,
            UserRole = accessRole,
            CanChangeLevel = canChangeLevel
        };

        logger.LogDebug(
            "Computed permissions for Map {MapId}: CanEditCanvas={CanEdit}, CanApprove={CanApprove}, Role={Role}",
            mapId,
            permissions.CanEditCanvas,
            permissions.CanApprove,
            accessRole);

        return permissions;
    }

    /// <summary>
    ///     Get context information for a Map (roles, branch type, approval state).
    /// </summary>
    public async Task<MapContextDto> GetContextAsync(
        Guid mapId,
        Guid branchId,
        UserDto user,
        CancellationToken cancellationToken = default)
    {
        logger.LogDebug(
            "Getting context for Map {MapId}, Branch {BranchId}, User {UserId}",
            mapId,
            branchId,
            user.Id);

        // Get user's access role
        var userRole = await GetUserAccessRoleAsync(user, mapId, cancellationToken);

        // Get branch info
        var branch = await dbContext.Branches
            .AsNoTracking()
            .Include(b => b.PublishedVersion)
            .FirstOrDefaultAsync(b => b.Id == branchId && b.MapId == mapId, cancellationToken);

        // The branch must belong to mapId here, and a branch that is not found counts as a draft
        // (null?.PublishedVersion == null), so the latest-draft check still runs for it.
        var isDraftBranch = branch?.PublishedVersion == null;
        var isLatestDraftBranch = isDraftBranch &&
                                  await branchMetadataStore.IsLatestDraftBranchAsync(mapId, branchId,
                                      cancellationToken);

        // Get approval context
        var isApprovalEnabled = await settingsService.IsApprovalEnabled(cancellationToken);

        var approvalEntity = await approvalProcessQueryFacade.GetApprovalProcessWithAccessAsync(
            mapId,
            user.Id,
            new Dictionary<string, UserLiteDto>(),
            cancellationToken);

        // The approval result is null-checked here; with no result the user is not an approver and
        // the state is null.
        var approvalProcess = approvalEntity?.ApprovalProcess;

        var approvalState = approvalProcess?.CurrentState;
        var isApprover = approvalEntity?.IsAllowToApprove ?? false;
        // The resolver gets the ids of both the approval branch and the requested branch, so the
        // outcome can depend on whether this branch is the one under approval.
        var branchApprovalState = BranchApprovalStateResolver.Resolve(
            isDraftBranch,
            branch?.PublishedVersion?.IsApproved == true,
            branch?.PublishedVersion?.PublishedAt != null,
            approvalState,
            approvalProcess?.ApprovalBranchId,
            branchId,
            isApprovalEnabled);
        var isReferenceProcessesEnabled = staticRulesService.IsLinkEnabled();

        return new MapContextDto
        {
            UserRole = userRole,
            IsApprover = isApprover,
            IsDraftBranch = isDraftBranch,
            IsLatestDraftBranch = isLatestDraftBranch,
            IsApprovalEnabled = isApprovalEnabled,
            ApprovalState = approvalState,
            BranchApprovalState = branchApprovalState,
            IsReferenceProcessesEnabled = isReferenceProcessesEnabled
        };
    }

    /// <summary>
    ///     Notify all subscribed users that permissions changed for a Map.
    ///     This triggers a re-check and UI update for all connected clients.
    /// </summary>
    public async Task NotifyPermissionsChangedAsync(
        Guid mapId,
        Guid branchId,
        PermissionChangeReason reason,
        CancellationToken cancellationToken = default)
    {
        logger.LogInformation(
            "Notifying permissions changed for Map {MapId}, Branch {BranchId}, Reason {Reason}",
            mapId,
            branchId,
            reason);

        // This is broadcast per map and branch, so every subscribed client re-checks its own
        // permissions rather than receiving new flags.
        await signalRService.MapPermissionsChangedEvent(mapId, branchId, reason, cancellationToken);
    }

    /// <summary>
    ///     Notify a specific user that their permissions changed.
    ///     Used when permissions are revoked or role changes.
    /// </summary>
    public async Task NotifyUserPermissionsChangedAsync(
        Guid userId,
        Guid? mapId,
        Guid? branchId,
        PermissionChangeReason reason,
        CancellationToken cancellationToken = default)
    {
        logger.LogInformation(
            "Notifying user {UserId} permissions changed, Map {MapId}, Reason {Reason}",
            userId,
            mapId,
            reason);

        // Map and branch ids are optional, so a user-level notice can be sent without a map, for
        // example after a global role change.
        await signalRService.UserPermissionsChangedEvent(userId, mapId, branchId, reason, cancellationToken);
    }


    /// <summary>
    /// Returns null when the access service has no entry for this map, which callers treat as no
    /// access at all.
    /// </summary>
    private async Task<AccessRole?> GetUserAccessRoleAsync(
        UserDto user,
        Guid mapId,
        CancellationToken cancellationToken)
    {
        var accessDictionary = await accessEvaluationService.GetOperationsOnResources(
            user,
            AccessRuleResourceType.Map,
            new[] { mapId.ToString() },
            false,
            cancellationToken);

        // The lookup key must use the same mapId.ToString() format as the requested resource id,
        // or every user would appear to have no access.
        return accessDictionary.TryGetValue(mapId.ToString(), out var role) ? role : null;
    }

    /// <summary>
    ///     Create permissions object for users with no access.
    /// </summary>
    private static MapPermissionsDto CreateNoAccessPermissions()
    {
        // Every flag is false and UserRole is null, which lets clients tell this result apart from
        // a computed one, where CanView is always true.
        return new MapPermissionsDto
        {
            CanView = false,
            CanEditCanvas = false,
            CanEditProperties = false,
            CanAddComments = false,
            CanResolveComments = false,
            CanApprove = false,
            CanTakeToEditing = false,
            CanPublish = false,
            CanCreateVariant = false,
            CurrentApprovalState = null,
            IsDraftBranch = false,
            IsLatestDraftBranch = false,
            IsApprovalEnabled = false,
            UserRole = null,
            CanChangeLevel = false
        };
    }
}

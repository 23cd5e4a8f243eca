using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Shared.Enums;

namespace WelveLia.Application.Interfaces;

/// <summary>
/// Service for sending real-time notifications via SignalR
/// </summary>
public interface ISignalRNotificationService
{
    // ===== AI INTEGRATION EVENTS =====
    /// <summary>
    /// Send AI callback event to inform AI assistant component to receive data
    /// </summary>
    Task SendAiCallbackEvent(object payload,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Only the map and branch ids are passed, so no projection data is part of this call.
    /// </summary>
    Task BranchProjectionReadyEvent(Guid mapId, Guid branchId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Keyed by the approval process id alone, with no map or branch id.
    /// </summary>
    Task ApprovalProcessUpdatedEvent(Guid processId,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// isEditable is always given; approvalState, reason and initiatorUserId are nullable and may
    /// be absent for a change.
    /// </summary>
    Task MapEditableStateChangedEvent(Guid mapId, Guid branchId, bool isEditable, ApprovalState? approvalState, string? reason, Guid? initiatorUserId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify that a draft has been discarded
    /// Called when a user discards their draft changes
    /// </summary>
    /// <param name="mapId">The map ID</param>
    /// <param name="discardedBranchId">The branch ID that was discarded</param>
    /// <param name="discardedUserId">The user who discarded the draft</param>
    /// <param name="discardedUserDisplayName">The display name of the user (as shown in UI)</param>
    /// <param name="switchToBranchId">Optional: Branch ID to switch to</param>
    /// <param name="switchToVersionNumber">Optional: Version number to switch to</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task DraftDiscardedEvent(Guid mapId, Guid discardedBranchId, Guid discardedUserId, string discardedUserDisplayName, Guid? switchToBranchId = null, int? switchToVersionNumber = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Notify that a version has been published
    /// Called when a user publishes their draft changes
    /// </summary>
    /// <param name="mapId">The map ID</param>
    /// <param name="publishedBranchId">The branch ID that was published</param>
    /// <param name="publishedVersionNumber">The version number that was published</param>
    /// <param name="publisherUserId">The user who published the version</param>
    /// <param name="publisherDisplayName">The display name of the user (as shown in UI)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task VersionPublishedEvent(Guid mapId, Guid publishedBranchId, int publishedVersionNumber, Guid publisherUserId, string publisherDisplayName, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Notify that a new variant has been created
    /// Called when a new variant branch is created as a copy of active branch
    /// </summary>
    /// <param name="mapId">The map ID</param>
    /// <param name="parentBranchId">The parent branch ID (trunk)</param>
    /// <param name="newBranchId">The new variant branch ID</param>
    /// <param name="createdByUserId">The user ID who created the variant</param>
    /// <param name="createdByDisplayName">The display name of the user</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task VariantCreatedEvent(
        Guid mapId,
        Guid parentBranchId,
        Guid newBranchId,
        Guid createdByUserId,
        string createdByDisplayName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Send event to specific users by user IDs.
    /// </summary>
    /// <param name="userIds">Target user identifiers.</param>
    /// <param name="eventName">SignalR event name.</param>
    /// <param name="payload">Payload sent to clients.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task SendToUsersAsync(
        IEnumerable<string> userIds,
        string eventName,
        object payload,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Notify that a discovery module has started execution
    /// </summary>
    Task DiscoveryModuleStartedAsync(string contextId, string moduleName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify that a discovery module has completed execution
    /// </summary>
    Task DiscoveryModuleCompletedAsync(string contextId, string moduleName, object summaryData, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify that a discovery module has failed
    /// </summary>
    Task DiscoveryModuleFailedAsync(string contextId, string moduleName, string errorMessage, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify that an insight has been generated during discovery
    /// </summary>
    Task DiscoveryInsightGeneratedAsync(string contextId, object insight, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify that the discovery pipeline has completed
    /// </summary>
    Task DiscoveryPipelineCompletedAsync(string contextId, object summary, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Send AI message to client for discovery (similar to DataAnalysis AiMessage)
    /// </summary>
    Task DiscoveryAiMessageAsync(string contextId, object structuredMessage, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify that a new map comment was created
    /// </summary>
    Task MapCommentCreatedEvent(Guid mapId, object comment, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify that a map comment was updated
    /// </summary>
    Task MapCommentUpdatedEvent(Guid mapId, object comment, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify that a map comment was deleted
    /// </summary>
    Task MapCommentDeletedEvent(Guid mapId, Guid commentId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Notify that permissions have changed for a map
    /// </summary>
    Task MapPermissionsChangedEvent(Guid mapId, Guid branchId, PermissionChangeReason reason, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify that permissions have changed for a user
    /// </summary>
    Task UserPermissionsChangedEvent(Guid userId, Guid? mapId, Guid? branchId, PermissionChangeReason reason, CancellationToken cancellationToken = default);
    
    
    /// <summary>
    /// Notify that a user's role has changed on a specific map
    /// </summary>
    Task UserRoleChangedEvent(Guid userId, Guid mapId, AccessRole? userRole, bool isApprover, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Notify that a map's approval state has changed (InProgress <-> Approved) or when any branch approval eligibility changes
    /// </summary>
    Task ApprovalStateChangedEvent(Guid mapId, Guid? branchId, ApprovalState? approvalState, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Notify that approval (auto approved) mode has been toggled globally
    /// </summary>
    Task ApprovalModeChangedEvent(bool isApprovalEnabled, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Notify that a branch state has changed (draft, latest draft, or remote branch changed)
    /// </summary>
    Task BranchStateChangedEvent(Guid mapId, Guid branchId, bool isDraftBranch, bool isLatestDraftBranch, CancellationToken cancellationToken = default);

    /// <summary>
    /// Notify that multiple new process names were detected and suggested by AI
    /// </summary>
    Task NewProcessNamesDetectedEvent(int count, IReadOnlyList<string> processNames, CancellationToken cancellationToken = default);

}

/*
 * Pushes server-side changes to clients of ActionHub through the injected hub context. Each public
 * method picks an audience and sends a named client event with its payload. The audience is a
 * fixed module group such as "map_events" or "task_mining_events", the "all_connections" group, a
 * per-map, per-node-version, per-project or per-discovery-context group built by
 * ActionHubConstants.GroupNames, chosen users, or every connection. Overloads that take loose
 * values build a view model or anonymous object stamped with the current UTC time, then delegate
 * to the payload overload or send it directly. Tasks are returned without awaiting, so send
 * failures surface to the caller, and the methods keep no state or call order of their own.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.Interfaces;
using WelveLia.Common;
using WelveLia.Domain.TaskMining.Enums;
using WelveLia.Hubs;
using WelveLia.InputModels;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels;
using WelveLia.ViewModels.ActionHub;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Services;

/// <summary>
/// Every method is a thin send with no per-call state. Event names are string literals and must
/// exactly match the handler names that clients register, or the message is silently ignored on the
/// client side.
/// </summary>
public class SignalRService : ISignalRNotificationService
{
    /// <summary>
    /// Lets code running outside a hub invocation send to ActionHub connections, and every send in
    /// this class goes through it.
    /// </summary>
    private readonly IHubContext<ActionHub> _hubContext;
    private readonly IServiceScopeFactory _scopeFactory;

    public SignalRService(IHubContext<ActionHub> hubContext, IServiceScopeFactory scopeFactory)
    {
        _hubContext = hubContext;
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Node creation reaches only members of "map_events", while node removal below goes to the
    /// wider "all_connections" group.
    /// </summary>
    public Task CreateNodes(CreateNodesEventView nodesPayload, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("map_events")
            .SendAsync("onCreateNodesEvent", nodesPayload, cancellationToken);

    public Task RemoveNodes(RemoveNodesEventViewModel nodesPayload, CancellationToken cancellationToken = default)
        => GetAllConnectionsClientGroup()
            .SendAsync("onNodesRemovedEvent", nodesPayload, cancellationToken);

    public Task CreateNodesChangeEvent(NodeChangeEventView nodeChangeEvent, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("map_events")
            .SendAsync("onNodeChangeEvent", nodeChangeEvent, cancellationToken);

    public Task MapUpdateEvent(MapUpdateEventView mapUpdateEvent, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("map_events")
            .SendAsync("onMapUpdateEvent", mapUpdateEvent, cancellationToken);

    /// <summary>
    /// Routed to the group that MapEventsById derives from the map id, so only that map's
    /// subscribers receive the collection, which is sent as the single argument.
    /// </summary>
    public Task MapNewActivityHistoryAddedEvent(
        Guid mapId,
        IReadOnlyCollection<MapActivityHistoryDto> newActivityHistory,
        CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup(
            ActionHubConstants.GroupNames.MapEventsById(mapId))
            .SendAsync("onMapNewActivityHistoryAddedEvent", newActivityHistory, cancellationToken);

    /// <summary>
    /// The whole id list is sent as one argument, not one message per id.
    /// </summary>
    public Task ConnectorsRemovedEvent(IReadOnlyList<Guid> ids, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("map_events")
            .SendAsync("onConnectorsRemovedEvent", ids, cancellationToken);

    /// <summary>
    /// The overload that takes only a CancellationToken sends the event with no arguments. The
    /// token only cancels the send and is never transmitted. The client event name here is
    /// "onUpdateNotationsEvent", not the method name.
    /// </summary>
    public Task UpdateMapConfiguration(CancellationToken cancellationToken = default)
        => GetAllConnectionsClientGroup()
            .SendAsync("onUpdateNotationsEvent", cancellationToken);

    /// <summary>
    /// Both TreeUpdatedEvent overloads send nothing and return an already completed task, so
    /// existing callers can still await them. The processIds argument of the second overload is not
    /// read.
    /// </summary>
    [Obsolete("TreeUpdatedEvent заменён на targeted tree notifications (TreeNodeAdded/Removed/Moved/Renamed/StatusChanged). Frontend не подписан на это событие.")]
    public Task TreeUpdatedEvent(CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    [Obsolete("TreeUpdatedEvent заменён на targeted tree notifications (TreeNodeAdded/Removed/Moved/Renamed/StatusChanged). Frontend не подписан на это событие.")]
    public Task TreeUpdatedEvent(List<Guid?> processIds, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    /// <summary>
    /// The bare process Guid goes to every "map_events" member rather than to a per-map group.
    /// </summary>
    public Task ApprovalProcessUpdatedEvent(Guid processId, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("map_events")
            .SendAsync("onApprovalProcessUpdatedEvent", processId, cancellationToken);

    /// <summary>
    /// Wrapped in an anonymous object so the client gets named mapId and branchId properties. The
    /// event name has no "Event" suffix, unlike most others.
    /// </summary>
    public Task BranchProjectionReadyEvent(Guid mapId, Guid branchId, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("map_events")
            .SendAsync("onBranchProjectionReady", new { mapId, branchId }, cancellationToken);

    public Task VersionPublishedEvent(VersionPublishedEventView payload, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("map_events")
            .SendAsync("onVersionPublishedEvent", payload, cancellationToken);

    /// <summary>
    /// Builds the payload from loose values and delegates to the payload overload, so routing stays
    /// in one place. OldBranchId and NewBranchId both receive publishedBranchId. A null display
    /// name becomes "System", and the timestamp is taken when this call runs, not when the publish
    /// happened.
    /// </summary>
    public Task VersionPublishedEvent(Guid mapId, Guid publishedBranchId, int publishedVersionNumber, Guid publisherUserId, string? publisherDisplayName, CancellationToken cancellationToken = default)
    {
        var payload = new VersionPublishedEventView
        {
            MapId = mapId,
            OldBranchId = publishedBranchId,
            NewBranchId = publishedBranchId,
            PublishedVersionNumber = publishedVersionNumber,
            PublisherUserId = publisherUserId,
            PublisherDisplayName = publisherDisplayName ?? "System",
            Timestamp = DateTimeOffset.UtcNow
        };
        return VersionPublishedEvent(payload, cancellationToken);
    }

    /// <summary>
    /// The optional switch target values pass through as given, null included. Unlike the publish
    /// overload, a null display name is sent as null rather than replaced.
    /// </summary>
    public Task DraftDiscardedEvent(
        Guid mapId,
        Guid discardedBranchId,
        Guid discardedUserId,
        string? discardedUserDisplayName,
        Guid? switchToBranchId = null,
        int? switchToVersionNumber = null,
        CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("map_events")
            .SendAsync("onDraftDiscardedEvent", new DraftDiscardedEventView
            {
                MapId = mapId,
                DiscardedBranchId = discardedBranchId,
                SwitchToBranchId = switchToBranchId,
                SwitchToVersionNumber = switchToVersionNumber,
                DiscardedByUserId = discardedUserId,
                DiscardedByDisplayName = discardedUserDisplayName,
                Timestamp = DateTimeOffset.UtcNow
            }, cancellationToken);

    public Task MapDeletedEvent(MapDeletedEventView payload, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("map_events")
            .SendAsync("onMapDeletedEvent", payload, cancellationToken);

    public Task MapEditableStateChangedEvent(MapEditableStateChangedEventView payload, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("map_events")
            .SendAsync("onMapEditableStateChangedEvent", payload, cancellationToken);

    /// <summary>
    /// Same pattern as the publish overload. approvalState, reason and initiatorUserId are nullable
    /// and copied into the payload unchanged, then the payload overload does the routing.
    /// </summary>
    public Task MapEditableStateChangedEvent(
        Guid mapId,
        Guid branchId,
        bool isEditable,
        ApprovalState? approvalState,
        string? reason,
        Guid? initiatorUserId,
        CancellationToken cancellationToken = default)
    {
        var payload = new MapEditableStateChangedEventView
        {
            MapId = mapId,
            BranchId = branchId,
            IsEditable = isEditable,
            ApprovalState = approvalState,
            Reason = reason,
            InitiatorUserId = initiatorUserId,
            Timestamp = DateTimeOffset.UtcNow
        };
        return MapEditableStateChangedEvent(payload, cancellationToken);
    }

    public Task VariantCreatedEvent(VariantCreatedEventView payload, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("map_events")
            .SendAsync("onVariantCreatedEvent", payload, cancellationToken);

    /// <summary>
    /// Delegates to the payload overload. createdByDisplayName gets no fallback, so whatever the
    /// caller passes is sent.
    /// </summary>
    public Task VariantCreatedEvent(Guid mapId, Guid parentBranchId, Guid newBranchId, Guid createdByUserId, string createdByDisplayName, CancellationToken cancellationToken = default)
    {
        var payload = new VariantCreatedEventView
        {
            MapId = mapId,
            ParentBranchId = parentBranchId,
            NewBranchId = newBranchId,
            CreatedByUserId = createdByUserId,
            CreatedByDisplayName = createdByDisplayName,
            Timestamp = DateTimeOffset.UtcNow
        };
        return VariantCreatedEvent(payload, cancellationToken);
    }

    /// <summary>
    /// Styling changes go to every "all_connections" member, with the request models forwarded as
    /// the single argument.
    /// </summary>
    public Task UpdateStylingEvent(IEnumerable<NodeStylingUpdateRequest> changes, CancellationToken cancellationToken = default)
        => GetAllConnectionsClientGroup()
            .SendAsync("onUpdateStylingEvent", changes, cancellationToken);

    /// <summary>
    /// All three CalloutsChangePropsEvent overloads use the same client event name but differ in
    /// audience and arity. This one sends (id, propertyIds) to "map_events", the next sends the
    /// same two arguments to a node-version group, and the third adds resolvedProps as a third
    /// argument. A client handler for this event therefore receives either two or three positional
    /// arguments, depending on which overload fired.
    /// </summary>
    public Task CalloutsChangePropsEvent(Guid id, IReadOnlyCollection<int> propertyIds, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("map_events")
            .SendAsync("onCalloutsChangePropsEvent", id, propertyIds, cancellationToken);

    /// <summary>
    /// The group name comes from both the parent node id and its version, so only connections in
    /// that exact node-version group receive it.
    /// </summary>
    public Task CalloutsChangePropsEvent(Guid id, IReadOnlyCollection<int> propertyIds, Guid parentMapNodeId, int parentMapNodeVersion, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup(
            ActionHubConstants.GroupNames.NodeEventsById(parentMapNodeId, parentMapNodeVersion))
            .SendAsync("onCalloutsChangePropsEvent", id, propertyIds, cancellationToken);

    public Task CalloutsChangePropsEvent(
        Guid id,
        IReadOnlyCollection<int> propertyIds,
        Shared.ViewModels.ProcessModeling.FlowNodeCalloutPropsViewModel resolvedProps,
        CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("map_events")
            .SendAsync("onCalloutsChangePropsEvent", id, propertyIds, resolvedProps, cancellationToken);

    /// <summary>
    /// The nullable id is sent as is, so a null id reaches the client as null. The overload below
    /// targets a node-version group instead of "map_events".
    /// </summary>
    public Task CalloutsRemoveEvent(Guid? id, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("map_events")
            .SendAsync("onCalloutsRemoveEvent", id, cancellationToken);

    public Task CalloutsRemoveEvent(Guid? id, Guid parentMapNodeId, int parentMapVersion, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup(
            ActionHubConstants.GroupNames.NodeEventsById(parentMapNodeId, parentMapVersion))
            .SendAsync("onCalloutsRemoveEvent", id, cancellationToken);

    public Task NodeUpdateTypeEvent(NodeUpdateTypeEventView changes, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("map_events")
            .SendAsync("onNodeUpdateTypeEvent", changes, cancellationToken);

    /// <summary>
    /// Groups with two names delivers to members of either group. No arguments are sent, only the
    /// signal.
    /// </summary>
    public Task NodeStatusChanged(CancellationToken cancellationToken = default)
        => _hubContext.Clients.Groups("space_events", "map_events")
            .SendAsync("onNodeStatusChanged", cancellationToken);

    /// <summary>
    /// The client handler receives three positional arguments in this order: node id, user id
    /// collection, flag.
    /// </summary>
    public Task SetEditedNode(Guid id, IReadOnlyCollection<Guid> userIds, bool flag, CancellationToken cancellationToken = default)
        => _hubContext.Clients.Groups("space_events", "map_events")
            .SendAsync("onSetEditedNode", id, userIds, flag, cancellationToken);

    /// <summary>
    /// The license flag is broadcast to every "all_connections" member.
    /// </summary>
    public Task LicenseChange(bool isLicensed, CancellationToken cancellationToken = default)
      => GetAllConnectionsClientGroup()
        .SendAsync("onLicenseChangeEvent", isLicensed, cancellationToken);

    // TASK MINING
    public Task ExternalCalendarSyncCompleteEvent(CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("task_mining_events")
            .SendAsync("onExternalCalendarSyncCompleteEvent", cancellationToken);

    /// <summary>
    /// This signal carries no arguments and reaches the whole task mining module group. The
    /// project-specific variant below targets only the group that WorkProjectById derives from the
    /// project id.
    /// </summary>
    public Task MarkupCompleteEvent(CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("task_mining_events")
            .SendAsync("onMarkupCompleteEvent", cancellationToken);

    public Task ProjectUniversalLogsMarkupCompleteEvent(Guid projectId, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup(ActionHubConstants.GroupNames.WorkProjectById(projectId))
            .SendAsync("onMarkupProjectUniversalLogsCompleteEvent", cancellationToken);

    /// <summary>
    /// The dictionary is serialized as a map from each job key to its value, forwarded without
    /// scaling or validation.
    /// </summary>
    public Task MarkupProgressChangeEvent(Guid projectId, Dictionary<string, double> jobs, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup(ActionHubConstants.GroupNames.WorkProjectById(projectId))
            .SendAsync("onMarkupProgressChangeEvent", jobs, cancellationToken);

    public Task CalculateWorkingProgram(bool isCalculated, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("task_mining_events")
            .SendAsync("onCalculateWorkingProgram", isCalculated, cancellationToken);

    /// <summary>
    /// progressPercentage is forwarded unchecked, so values outside 0–100 are not clamped here.
    /// </summary>
    public Task ProgramClassificationProgressEvent(int progressPercentage, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("task_mining_events")
            .SendAsync("onProgramClassificationProgressEvent", progressPercentage, cancellationToken);

    /// <summary>
    /// The tuple is reshaped into an object with named Id and Status properties rather than sent as
    /// a tuple. Only members of the project's group receive it.
    /// </summary>
    public Task UniversalLogStatusUpdateEvent(Guid projectId, (Guid markupId, LogMarkupStatus status) logStatus, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup(ActionHubConstants.GroupNames.WorkProjectById(projectId))
            .SendAsync("onUniversalLogStatusChangeEvent", new
            {
                Id = logStatus.markupId,
                Status = logStatus.status
            }, cancellationToken);

    public Task MonitoringAlertEvent(MonitoringAlertViewModel alert, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("task_mining_events")
            .SendAsync("onMonitoringAlertEvent", alert, cancellationToken);

    /// <summary>
    /// count is sent as given and is not derived from processNames, so the two values can disagree
    /// if the caller passes mismatched data.
    /// </summary>
    public Task NewProcessNamesDetectedEvent(int count, IReadOnlyList<string> processNames, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup("task_mining_events")
            .SendAsync("onNewProcessNamesDetectedEvent", new
            {
                count,
                processNames
            }, cancellationToken);

    //Chat
    public Task ChatMessageEvent(ChatViewModel createdMessage, CancellationToken cancelToken = default)
        => GetModuleScopedClientGroup(
            ActionHubConstants.GroupNames.NodeEventsById(createdMessage.ProcessId, createdMessage.ProcessVersion))
            .SendAsync("onChatMessageEvent", createdMessage, cancelToken);

    /// <summary>
    /// The group is computed from processId and processVersion, just as the created and updated
    /// events compute it from the message's ProcessId and ProcessVersion. All three chat events for
    /// one process version therefore reach the same group, and deletion sends only the message id.
    /// </summary>
    public Task ChatMessageDeletedEvent(Guid id, Guid processId, int processVersion, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup(
            ActionHubConstants.GroupNames.NodeEventsById(processId, processVersion))
            .SendAsync("onChatMessageDeletedEvent", id, cancellationToken);

    public Task ChatMessageUpdatedEvent(ChatViewModel changes, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup(
            ActionHubConstants.GroupNames.NodeEventsById(changes.ProcessId, changes.ProcessVersion))
            .SendAsync("onChatMessageUpdatedEvent", changes, cancellationToken);

    /// <summary>
    /// This sends no payload, only the signal, to the map's group. The cancellation token has no
    /// default here, so callers must supply one.
    /// </summary>
    public Task ApprovalCommentCreatedEvent(Guid mapId, CancellationToken cancelToken)
        => GetModuleScopedClientGroup(
            ActionHubConstants.GroupNames.MapEventsById(mapId))
            .SendAsync("onApprovalCommentCreatedEvent", cancelToken);

    /// <summary>
    /// The group is taken from comment.MapId, so a null comment throws NullReferenceException
    /// before anything is sent.
    /// </summary>
    public Task ApprovalCommentUpdatedEvent(ApprovalHistoryCommentDto comment, CancellationToken cancelToken)
        => GetModuleScopedClientGroup(
            ActionHubConstants.GroupNames.MapEventsById(comment.MapId))
            .SendAsync("onApprovalCommentUpdatedEvent", comment, cancelToken);

    /// <summary>
    /// mapId only selects the group, and the approval history id is the sole argument sent.
    /// </summary>
    public Task ApprovalCommentRemovedEvent(Guid mapId, Guid approvalHistoryId, CancellationToken cancelToken)
        => GetModuleScopedClientGroup(
            ActionHubConstants.GroupNames.MapEventsById(mapId))
            .SendAsync("onApprovalCommentRemovedEvent", approvalHistoryId, cancelToken);

    /// <summary>
    /// The group name is the user id Guid in its default hyphenated string form. This targets a
    /// group with that name, not Clients.User, so only connections added to that group receive it.
    /// The message, userId and date are sent as three positional arguments.
    /// </summary>
    public Task ChatAiMessageEvent(object message, Guid userId, DateTime date, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup(userId.ToString())
            .SendAsync("onChatAiMessageEvent", message, userId, date, cancellationToken);

    /// <summary>
    /// The payload is untyped, so the target group is found at run time rather than from a
    /// parameter, and a null payload throws at GetType before any send.
    /// </summary>
    public Task SendAiCallbackEvent(object payload, CancellationToken cancellationToken = default)
    {
        // Looks up a public instance property named exactly "SessionId" by reflection and uses its
        // string value as the group name. If the property is absent or its value is null, the name
        // becomes an empty string.
        var sessionId = payload.GetType().GetProperty("SessionId")?.GetValue(payload)?.ToString() ?? "";
        return _hubContext.Clients.Group(sessionId)
            .SendAsync("onAiCallbackEvent", payload, cancellationToken);
    }

    /// <summary>
    /// Users resolves names through SignalR's user identifier mapping, so every connection of each
    /// listed user gets the event. The caller chooses the event name.
    /// </summary>
    public Task SendToUsersAsync(IEnumerable<string> userIds, string eventName, object payload, CancellationToken cancellationToken = default)
        => _hubContext.Clients.Users(userIds)
            .SendAsync(eventName, payload, cancellationToken);

    // Discovery Pipeline notifications
    public Task DiscoveryModuleStartedAsync(string contextId, string moduleName, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup(ActionHubConstants.GroupNames.DiscoveryByContextId(contextId))
            .SendAsync("onDiscoveryModuleStarted", new { contextId, moduleName }, cancellationToken);

    /// <summary>
    /// Like the other discovery events, this goes to the group that DiscoveryByContextId builds
    /// from the context id. The anonymous wrapper repeats contextId and moduleName alongside
    /// summaryData inside the payload.
    /// </summary>
    public Task DiscoveryModuleCompletedAsync(string contextId, string moduleName, object summaryData, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup(ActionHubConstants.GroupNames.DiscoveryByContextId(contextId))
            .SendAsync("onDiscoveryModuleCompleted", new { contextId, moduleName, summaryData }, cancellationToken);

    public Task DiscoveryModuleFailedAsync(string contextId, string moduleName, string errorMessage, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup(ActionHubConstants.GroupNames.DiscoveryByContextId(contextId))
            .SendAsync("onDiscoveryModuleFailed", new { contextId, moduleName, errorMessage }, cancellationToken);

    public Task DiscoveryInsightGeneratedAsync(string contextId, object insight, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup(ActionHubConstants.GroupNames.DiscoveryByContextId(contextId))
            .SendAsync("onDiscoveryInsightGenerated", new { contextId, insight }, cancellationToken);

    public Task DiscoveryPipelineCompletedAsync(string contextId, object summary, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup(ActionHubConstants.GroupNames.DiscoveryByContextId(contextId))
            .SendAsync("onDiscoveryPipelineCompleted", new { contextId, summary }, cancellationToken);

    /// <summary>
    /// Unlike the other discovery events, the structured message is sent unwrapped, without
    /// contextId, under the event name "onAiStructuredMessage".
    /// </summary>
    public Task DiscoveryAiMessageAsync(string contextId, object structuredMessage, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup(ActionHubConstants.GroupNames.DiscoveryByContextId(contextId))
            .SendAsync("onAiStructuredMessage", structuredMessage, cancellationToken);

    /// <summary>
    /// Map comment events go to the per-map group with the comment object forwarded as is. The
    /// delete event below sends only the comment id.
    /// </summary>
    public Task MapCommentCreatedEvent(Guid mapId, object comment, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup(ActionHubConstants.GroupNames.MapEventsById(mapId))
            .SendAsync("onMapCommentCreatedEvent", comment, cancellationToken);

    public Task MapCommentUpdatedEvent(Guid mapId, object comment, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup(ActionHubConstants.GroupNames.MapEventsById(mapId))
            .SendAsync("onMapCommentUpdatedEvent", comment, cancellationToken);

    public Task MapCommentDeletedEvent(Guid mapId, Guid commentId, CancellationToken cancellationToken = default)
        => GetModuleScopedClientGroup(ActionHubConstants.GroupNames.MapEventsById(mapId))
            .SendAsync("onMapCommentDeletedEvent", commentId, cancellationToken);

    /// <summary>
    /// Although mapId is known, this goes to all "map_events" members rather than the per-map
    /// group. The payload carries MapId and BranchId alongside the reason and send time.
    /// </summary>
    public Task MapPermissionsChangedEvent(Guid mapId, Guid branchId, Application.DTOs.ProcessModeling.Map.PermissionChangeReason reason, CancellationToken cancellationToken = default)
    {
        var payload = new
        {
            MapId = mapId,
            BranchId = branchId,
            Reason = reason,
            Timestamp = DateTimeOffset.UtcNow
        };
        return GetModuleScopedClientGroup("map_events")
            .SendAsync("onMapPermissionsChangedEvent", payload, cancellationToken);
    }

    /// <summary>
    /// This goes to the single user whose identifier matches userId's string form, on all of that
    /// user's connections. The user id itself is not in the payload, and the nullable map and
    /// branch ids pass through unchanged.
    /// </summary>
    public Task UserPermissionsChangedEvent(Guid userId, Guid? mapId, Guid? branchId, Application.DTOs.ProcessModeling.Map.PermissionChangeReason reason, CancellationToken cancellationToken = default)
    {
        var payload = new
        {
            MapId = mapId,
            BranchId = branchId,
            Reason = reason,
            Timestamp = DateTimeOffset.UtcNow
        };
        return _hubContext.Clients
            .User(userId.ToString())
            .SendAsync("onUserPermissionsChangedEvent", payload, cancellationToken);
    }

    /// <summary>
    /// Unlike the permissions event, the payload here repeats UserId. A null userRole is sent as
    /// null.
    /// </summary>
    public Task UserRoleChangedEvent(Guid userId, Guid mapId, WelveLia.Shared.Enums.AccessRole? userRole, bool isApprover, CancellationToken cancellationToken = default)
    {
        var payload = new
        {
            UserId = userId,
            MapId = mapId,
            UserRole = userRole,
            IsApprover = isApprover,
            Timestamp = DateTimeOffset.UtcNow
        };
        return _hubContext.Clients
            .User(userId.ToString())
            .SendAsync("onUserRoleChanged", payload, cancellationToken);
    }

    /// <summary>
    /// This reaches only the group for this map, and a null branchId or approvalState is sent as
    /// null.
    /// </summary>
    public Task ApprovalStateChangedEvent(Guid mapId, Guid? branchId, WelveLia.Shared.Enums.ApprovalState? approvalState, CancellationToken cancellationToken = default)
    {
        var payload = new
        {
            MapId = mapId,
            BranchId = branchId,
            ApprovalState = approvalState,
            Timestamp = DateTimeOffset.UtcNow
        };
        return GetModuleScopedClientGroup(ActionHubConstants.GroupNames.MapEventsById(mapId))
            .SendAsync("onApprovalStateChanged", payload, cancellationToken);
    }

    /// <summary>
    /// Approval mode is global, so the change goes to every "all_connections" member with no map or
    /// branch context.
    /// </summary>
    public Task ApprovalModeChangedEvent(bool isApprovalEnabled, CancellationToken cancellationToken = default)
    {
        var payload = new
        {
            IsApprovalEnabled = isApprovalEnabled,
            Timestamp = DateTimeOffset.UtcNow
        };
        return GetAllConnectionsClientGroup()
            .SendAsync("onApprovalModeChanged", payload, cancellationToken);
    }

    /// <summary>
    /// The two flags are copied as given. Nothing here checks that isLatestDraftBranch implies
    /// isDraftBranch.
    /// </summary>
    public Task BranchStateChangedEvent(Guid mapId, Guid branchId, bool isDraftBranch, bool isLatestDraftBranch, CancellationToken cancellationToken = default)
    {
        var payload = new
        {
            MapId = mapId,
            BranchId = branchId,
            IsDraftBranch = isDraftBranch,
            IsLatestDraftBranch = isLatestDraftBranch,
            Timestamp = DateTimeOffset.UtcNow
        };
        return GetModuleScopedClientGroup(ActionHubConstants.GroupNames.MapEventsById(mapId))
            .SendAsync("onBranchStateChanged", payload, cancellationToken);
    }

    /// <summary>
    /// Clients.All reaches every connection to ActionHub regardless of group membership.
    /// GetAllConnectionsClientGroup reaches only connections that were added to "all_connections".
    /// </summary>
    public Task DeleteOrgStructureEvent(CancellationToken cancellationToken = default)
        => _hubContext.Clients.All
            .SendAsync("onOrgStructureDeleteEvent", cancellationToken);

    /// <summary>
    /// The same notification goes to every "all_connections" member, with no per-user filtering
    /// here.
    /// </summary>
    public Task NewNotification(NotificationViewModel notification, CancellationToken cancellationToken = default)
        => GetAllConnectionsClientGroup()
            .SendAsync("onNewNotification", notification, cancellationToken);

    public Task SettingsUpdatedEvent(CancellationToken cancellationToken = default)
        => GetAllConnectionsClientGroup()
            .SendAsync("onSettingsUpdatedEvent", cancellationToken);

    /// <summary>
    /// Only the role name is sent, and clients are not told what changed for that role.
    /// </summary>
    public Task SettingsRolePermissionChangeEvent(string roleName, CancellationToken cancellationToken = default)
        => GetAllConnectionsClientGroup()
            .SendAsync("onSettingsRolePermissionChangeEvent", roleName, cancellationToken);

    public Task ProfileChangeEvent(CancellationToken cancellationToken = default)
        => GetAllConnectionsClientGroup()
            .SendAsync("onProfileChangeEvent", cancellationToken);

    #region Private
    /// <summary>
    /// Accepts any group name, whether a fixed module name or one computed per entity by
    /// ActionHubConstants.GroupNames. Sending to a group with no members reaches no one and raises
    /// no error.
    /// </summary>
    private IClientProxy GetModuleScopedClientGroup(string moduleName)
        => _hubContext.Clients
        .Group(moduleName);

    /// <summary>
    /// A fixed group name, so this reaches only connections that joined "all_connections", which is
    /// narrower than Clients.All.
    /// </summary>
    private IClientProxy GetAllConnectionsClientGroup()
       => _hubContext.Clients
        .Group("all_connections");

    #endregion
}

/*
 * Supplies the fixed strings that a SignalR hub and its clients must agree on. Group names decide
 * which connections receive a broadcast. Event names are the client method names a message is sent
 * under. Broad channels are plain constants, and per-entity channels come from small builder
 * methods that embed an id after a fixed prefix, so the code that adds a connection to a group and
 * the code that sends to it produce identical text. The file holds no state or logic beyond string
 * formatting, and a value changed here must be changed in every client that listens for it.
 */
namespace WelveLia.Common
{
    /// <summary>
    /// Non-static outer class with no members of its own; it only scopes the three nested static
    /// classes.
    /// </summary>
    public class ActionHubConstants
    {
        /// <summary>
        /// The builders format a Guid with its default hyphenated 36-character lowercase form, so
        /// the same id always yields the same group text.
        /// </summary>
        public static class GroupNames
        {
            /// <summary>
            /// Per-map groups from MapEventsById begin with this text plus an underscore and an id,
            /// but group names match only as whole strings, so those groups are separate from this
            /// one.
            /// </summary>
            public const string MAP_EVENTS = "map_events";

            /// <summary>
            /// The group text is "space_events" although the constant says SPACES, so both sides
            /// should use the constant rather than retype the string.
            /// </summary>
            public const string SPACES_EVENTS = "space_events";
            public const string TASK_MINING_EVENTS = "task_mining_events";

            public const string MIGRATION_EVENTS = "migration_events";

            /// <summary>
            /// The version is part of the name, so a client in the group for version 2 of a node
            /// gets nothing sent to version 3. For example, version 2 gives
            /// "node_events_&lt;id&gt;_2".
            /// </summary>
            public static string NodeEventsById(Guid id, int version) => $"node_events_{id}_{version}";

            public static string MapEventsById(Guid mapId) => $"map_events_{mapId}";

            /// <summary>
            /// The prefix produced is "watch_project_", which differs from the method name, so
            /// callers must go through this method to get a matching group.
            /// </summary>
            public static string WorkProjectById(Guid projectId) => $"watch_project_{projectId}";

            /// <summary>
            /// Returns only the session Guid text, with no prefix at all, unlike every other
            /// builder here.
            /// </summary>
            public static string AiCallbackById(Guid sessionId) => sessionId.ToString();

            /// <summary>
            /// The job id is a string and is inserted as given, so a different letter case gives a
            /// different group.
            /// </summary>
            public static string AiWizardJobById(string jobId) => $"ai_wizard_job_{jobId}";

            /// <summary>
            /// Both ids are embedded, so users on two branches of the same map land in two separate
            /// presence groups, for example "map_presence_&lt;map&gt;_&lt;branch&gt;".
            /// </summary>
            public static string MapPresenceById(Guid mapId, Guid branchId) => $"map_presence_{mapId}_{branchId}";

            /// <summary>
            /// The regular export and the .pmm export use different prefixes, so one job id maps to
            /// two distinct groups.
            /// </summary>
            public static string MapExportJobById(string jobId) => $"map_export_job_{jobId}";

            public static string MapPmmExportJobById(string jobId) => $"map_pmm_export_job_{jobId}";

            /// <summary>
            /// The context id is appended verbatim after "discovery_", with no formatting applied.
            /// </summary>
            public static string DiscoveryByContextId(string contextId) => $"discovery_{contextId}";
        }

        // Event names for SignalR notifications
        public static class EventNames
        {
            // Events related to nodes
            public const string AI_CHAT_ACTIVITY_CHANGED = "onAiChatActivityChanged";
            /// <summary>
            /// Each value is the name a client registers its handler under. Only the value reaches
            /// the client, never the C# constant name.
            /// </summary>
            public const string CREATE_NODES_EVENT = "onCreateNodesEvent";
            /// <summary>
            /// The value reads "onNodesRemovedEvent", with a word order unlike the constant name,
            /// and clients must match the value.
            /// </summary>
            public const string REMOVE_NODES_EVENT = "onNodesRemovedEvent";
            public const string CONNECTORS_UPDATE_EVENT = "onConnectorsUpdateEvent";
            public const string CALLOUTS_CHANGE_EVENT = "onCalloutsChangeEvent";
            public const string BUNCH_CHANGE_EVENT = "onBunchChangeEvent";
            public const string NODE_CHANGE_EVENT = "onNodeChangeEvent";

            // Events related to maps
            public const string MAP_UPDATE_EVENT = "onMapUpdateEvent";
            public const string MAP_NEW_ACTIVITY_HISTORY_ADDED_EVENT = "onMapNewActivityHistoryAddedEvent";

            public const string UPDATE_NOTATIONS_EVENT = "onUpdateNotationsEvent";
            public const string LICENSE_CHANGE_EVENT = "onLicenseChangeEvent";
            public const string CONNECTORS_REMOVED_EVENT = "onConnectorsRemovedEvent";

            public const string MARKUP_COMPLETE_EVENT = "onMarkupCompleteEvent";
            public const string EXTERNAL_CALENDAR_SYNC_COMPLETE_EVENT = "onExternalCalendarSyncCompleteEvent";
            public const string MARKUP_PROJECT_UNIVERSAL_LOGS_COMPLETE_EVENT = "onMarkupProjectUniversalLogsCompleteEvent";

            public const string MARKUP_PROGRESS_CHANGE_EVENT = "onMarkupProgressChangeEvent";

            public const string PROGRAM_CLASSIFICATION_PROGRESS_EVENT = "onProgramClassificationProgressEvent";

            public const string TREE_UPDATED_EVENT = "onTreeUpdatedEvent";
            /// <summary>
            /// Differs from MAP_UPDATE_EVENT only by "Updated" versus "Update", so the two are
            /// separate client handlers.
            /// </summary>
            public const string MAP_UPDATED_EVENT = "onMapUpdatedEvent";
            public const string UPDATE_STYLING_EVENT = "onUpdateStylingEvent";
            public const string CALLOUTS_CHANGE_PROPS_EVENT = "onCalloutsChangePropsEvent";
            public const string CALLOUTS_REMOVE_EVENT = "onCalloutsRemoveEvent";
            public const string NODE_UPDATE_TYPE_EVENT = "onNodeUpdateTypeEvent";
            /// <summary>
            /// Unlike most neighbours, this value and several below it lack the "Event" suffix, so
            /// the suffix cannot be added by rule.
            /// </summary>
            public const string NODE_STATUS_CHANGED_EVENT = "onNodeStatusChanged";

            public const string NEW_NOTIFICATION_EVENT = "onNewNotification";

            public const string CALCULATE_WORKING_PROGRAM_EVENT = "onCalculateWorkingProgram";

            public const string PARSE_GRAY_RECORDS_TO_LOGS_EVENT = "onParseGrayRecordsToLogs";

            public const string SETTINGS_UPDATED_EVENT = "onSettingsUpdatedEvent";
            public const string SETTINGS_ROLE_PERMISSION_CHANGE_EVENT = "onSettingsRolePermissionChangeEvent";

            public const string CHAT_MESSAGE_EVENT = "onChatMessageEvent";
            public const string CHAT_MESSAGE_DELETED_EVENT = "onChatMessageDeletedEvent";
            public const string CHAT_MESSAGE_UPDATED_EVENT = "onChatMessageUpdatedEvent";

            // Map comment events
            public const string MAP_COMMENT_CREATED_EVENT = "onMapCommentCreatedEvent";
            public const string MAP_COMMENT_UPDATED_EVENT = "onMapCommentUpdatedEvent";
            public const string MAP_COMMENT_DELETED_EVENT = "onMapCommentDeletedEvent";

            public const string SET_EDITED_NODE_EVENT = "onSetEditedNode";

            public const string CHAT_AI_MESSAGE_EVENT = "onChatAiMessageEvent";

            public const string AI_CALLBACK_EVENT = "onAiCallbackEvent";

            public const string UNIVERSAL_LOG_STATUS_CHANGE_EVENT = "onUniversalLogStatusChangeEvent";

            public const string ORG_STRUCTURE_DELETE_EVENT = "onOrgStructureDeleteEvent";

            public const string PROFILE_CHANGE_EVENT = "onProfileChangeEvent";

            // Events related to process approval
            public const string APPROVAL_PROCESS_UPDATED_EVENT = "onApprovalProcessUpdatedEvent";
            public const string APPROVAL_COMMENT_CREATED_EVENT = "onApprovalCommentCreatedEvent";
            public const string APPROVAL_COMMENT_UPDATED_EVENT = "onApprovalCommentUpdatedEvent";
            public const string APPROVAL_COMMENT_REMOVED_EVENT = "onApprovalCommentRemovedEvent";

            // Version management events
            public const string VERSION_PUBLISHED_EVENT = "onVersionPublishedEvent";
            public const string DRAFT_DISCARDED_EVENT = "onDraftDiscardedEvent";
            public const string MAP_DELETED_EVENT = "onMapDeletedEvent";
            public const string VARIANT_CREATED_EVENT = "onVariantCreatedEvent";
            public const string MAP_EDITABLE_STATE_CHANGED_EVENT = "onMapEditableStateChangedEvent";

            // Monitoring events
            public const string MONITORING_ALERT_EVENT = "onMonitoringAlertEvent";

            // Process names detection events
            public const string NEW_PROCESS_NAMES_DETECTED_EVENT = "onNewProcessNamesDetectedEvent";

            // AI Wizard events
            public const string AI_WIZARD_PROGRESS_UPDATED = "ProgressUpdated";
            /// <summary>
            /// The AI Wizard values have no "on" prefix and use generic words such as "Error" or
            /// "Connected". A client handler registered under one of these words receives every
            /// message sent under that name on its connection.
            /// </summary>
            public const string AI_WIZARD_PROCESSING_COMPLETED = "ProcessingCompleted";
            public const string AI_WIZARD_PROCESSING_FAILED = "ProcessingFailed";
            public const string AI_WIZARD_PROCESSING_CANCELLED = "ProcessingCancelled";
            public const string AI_WIZARD_JOINED_GROUP = "JoinedGroup";
            public const string AI_WIZARD_LEFT_GROUP = "LeftGroup";
            public const string AI_WIZARD_ERROR = "Error";
            public const string AI_WIZARD_CONNECTED = "Connected";

            // В дополнение к существующим AI Wizard событиям:
            public const string AI_WIZARD_CLUSTERING_PROGRESS = "ClusteringProgress";
            /// <summary>
            /// Clustering events follow the same unprefixed naming as the wizard events above.
            /// </summary>
            public const string AI_WIZARD_CLUSTERING_COMPLETED = "ClusteringCompleted";
            public const string AI_WIZARD_CLUSTERING_FAILED = "ClusteringFailed";

            // Task Recorder events
            public const string TRACK_COMMANDS_RESULT = "onTrackCommandsResult";
            public const string TRACK_COMMANDS_FALLBACK_REQUIRED = "onTrackCommandsFallbackRequired";

            // Map presence events
            public const string PRESENCE_UPDATED = "onPresenceUpdated";
            /// <summary>
            /// Join, leave and snapshot-response events are separate names, so a client needs a
            /// handler for each one.
            /// </summary>
            public const string USER_JOINED_MAP = "onUserJoinedMap";
            public const string USER_LEFT_MAP = "onUserLeftMap";
            public const string MAP_USERS_RESPONSE = "onMapUsersResponse";

            // User approval events
            public const string USER_ROLE_CHANGED_EVENT = "onUserRoleChanged";

            // Tree/map/approval detailed events
            public const string TREE_NODE_ADDED_EVENT = "onTreeNodeAddedEvent";
            public const string TREE_NODE_REMOVED_EVENT = "onTreeNodeRemovedEvent";
            public const string TREE_NODE_MOVED_EVENT = "onTreeNodeMovedEvent";
            public const string TREE_NODE_RENAMED_EVENT = "onTreeNodeRenamedEvent";
            public const string TREE_NODE_STATUS_CHANGED_EVENT = "onTreeNodeStatusChangedEvent";
            public const string TREE_NODE_LEVEL_CHANGED_EVENT = "onTreeNodeLevelChangedEvent";
            public const string MAP_PERMISSIONS_CHANGED_EVENT = "onMapPermissionsChangedEvent";
            public const string USER_PERMISSIONS_CHANGED_EVENT = "onUserPermissionsChangedEvent";

            // Approval state events
            public const string APPROVAL_STATE_CHANGED_EVENT = "onApprovalStateChanged";
            public const string APPROVAL_MODE_CHANGED_EVENT = "onApprovalModeChanged";

            // Branch events
            public const string BRANCH_STATE_CHANGED_EVENT = "onBranchStateChanged";
            public const string BRANCH_PROJECTION_READY_EVENT = "onBranchProjectionReady";

            // Migration events
            public const string MIGRATION_PROGRESS_EVENT = "onMigrationProgressEvent";
            public const string MIGRATION_COMPLETED_EVENT = "onMigrationCompletedEvent";
            public const string MIGRATION_MAP_COMPLETED_EVENT = "onMigrationMapCompletedEvent";
            public const string MIGRATION_MAP_FAILED_EVENT = "onMigrationMapFailedEvent";

            // Map export events
            public const string MAP_EXPORT_PROGRESS = "onMapExportProgress";

            // Discovery events
            public const string DISCOVERY_MODULE_STARTED = "onDiscoveryModuleStarted";
            public const string DISCOVERY_MODULE_COMPLETED = "onDiscoveryModuleCompleted";
            public const string DISCOVERY_MODULE_FAILED = "onDiscoveryModuleFailed";
            public const string DISCOVERY_INSIGHT_GENERATED = "onDiscoveryInsightGenerated";
            public const string DISCOVERY_PIPELINE_COMPLETED = "onDiscoveryPipelineCompleted";
            /// <summary>
            /// Uses the "on" prefix, so it does not collide with the wizard's bare "Error".
            /// </summary>
            public const string INTELLIGENCE_ERROR = "onIntelligenceError";

            // PMM Wizard structured AI events
            public const string AI_STRUCTURED_MESSAGE = "onAiStructuredMessage";

            // Map export (.pmm collaboration archive) background-job events
            public const string MAP_PMM_EXPORT_STATUS = "onMapPmmExportStatus";
        }

        /// <summary>
        /// A single shared group name that carries no id, kept apart from the per-entity builders
        /// in GroupNames.
        /// </summary>
        public static class GroupNamesCommon
        {
            public const string ALL_CONNECTIONS = "all_connections";
        }
    }
}

namespace WelveLia.Domain.Common.Enums;

/// <summary>
/// Doesn't use Flags, due to current usage differences in modules specifying it
/// </summary>
public enum NotificationType
{
    #region Approval
    Approval = 0,
    #endregion
    #region Comment
    Comment = 1,
    #endregion
    #region TaskMining
    /// <summary>
    /// Value 2 is unused; keep the explicit numbers when adding members.
    /// </summary>
    TaskMining = 3,
    #endregion
    #region AUDIT_LOG_STATUS
    /// <summary>
    /// Audit statuses occupy 4 to 6, and AuditLogArchived follows outside the region.
    /// </summary>
    AuditInfo = 4,
    AuditFailure = 5,
    AuditSuccess = 6,
    #endregion
    AuditLogArchived = 7,
    /// <summary>
    /// Access Requests Notifications (New Access Request, Access Request Approved, Access Request Rejected)
    /// </summary>
    AccessRequestEvents = 8,
    TaskRecorderOhs = 9,
    /// <summary>
    /// AD Import Started
    /// </summary>
    AdImportStarted = 10,
    /// <summary>
    /// AD Import Completed
    /// </summary>
    AdImportCompleted = 11,
    /// <summary>
    /// AD Import Failed
    /// </summary>
    AdImportFailed = 12,
    /// <summary>
    /// Process Comparison Complete
    /// </summary>
    ProcessComparison = 13,
    /// <summary>
    /// AI monitoring directive (comparison monitoring notice)
    /// </summary>
    AiMonitoringDirectiveNotification = 14,
    Information = 15,
    NoEvent = 16,
    TaskMiningMonitoring = 17,
    TaskMiningMonitoringAlert = 18
}

using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Services.Interfaces.Core.Notification;

/// <summary>
/// Event data passed to <see cref="INotificationPublisher"/>.
/// Fill in only the fields relevant to the event;
/// for system-level events where there is no specific user, leave <see cref="NotifyUser"/> as <c>null</c>.
/// If <see cref="HostName"/> is not specified, it is taken from the current Host Information.
/// </summary>
public sealed class NotificationContext
{
    /// <summary>Event type — required.</summary>
    public Domain.Common.Enums.NotificationType Type { get; set; }

    /// <summary>
    /// User to receive the notification.
    /// For system-level events (background jobs, cron) leave as <c>null</c> —
    /// the event will be broadcast to all users in the system.
    /// </summary>
    public UserLiteDto? NotifyUser { get; set; }

    /// <summary>User who initiated the event — not the same as <see cref="NotifyUser"/>. Optional.</summary>
    public UserLiteDto? InitiatorUser { get; set; }

    /// <summary>If <c>null</c> — taken from the current Host Information.</summary>
    public string? HostName { get; set; }

    /// <summary>
    /// Guid carried with the event. Nothing in this class assigns it, so an unset value stays
    /// Guid.Empty. The integer form used for relative URLs is IdentificatorValue. AdditionalData
    /// starts as an empty dictionary, so callers can add keys without creating it first.
    /// </summary>
    public Guid Identificator { get; set; }

    /// <summary>For quick creation of a relative URL <c>path?queryId</c></summary>
    public int IdentificatorValue { get; set; }

    /// <summary>Object name — required.</summary>
    public string? ProcessName { get; set; }

    /// <summary>Optional additional description.</summary>
    public string? Description { get; set; }

    /// <summary>Approval result — used for Approve/Cancel action events.</summary>
    public bool? IsApproved { get; set; }

    /// <summary>Approval/cancellation reason if provided.</summary>
    public string? Comment { get; set; }

    /// <summary>
    /// Project ID to notify.
    /// </summary>
    public int? ProjectId { get; set; }

    /// <summary>
    /// Project name to notify.
    /// </summary>
    public string? ProjectName { get; set; }

    /// <summary>
    /// Brief error description — required for
    /// <see cref="NotificationType.PublicationFailed"/>;
    /// For events of other types — ignored.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Detailed error text (stack trace, statement clarification).
    /// For <see cref="NotificationType.PublicationFailed"/> — optional;
    /// For events of other types — ignored.
    /// </summary>
    public string? ErrorDetail { get; set; }

    /// <summary>
    /// Additional arbitrary data.
    /// Permissible keys:
    /// <list type="bullet">
    ///   <item><c>"isInviteMode"</c> (<c>bool</c>) — for <c>ProcessSentForApproval</c>.</item>
    /// </list>
    /// </summary>
    public Dictionary<string, object> AdditionalData { get; set; } = new();
}

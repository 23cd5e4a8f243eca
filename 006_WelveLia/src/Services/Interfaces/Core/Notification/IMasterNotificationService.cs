using WelveLia.Domain.Common.Enums;
using WelveLia.InputModels;

namespace WelveLia.Services.Interfaces.Core.Notification;

/// <summary>
/// Callers name only the module. Which channels get the notification depends on their enabled
/// state, not on the caller.
/// </summary>
public interface IMasterNotificationService
{
    /// <summary>
    /// Sends notifications to a user across all enabled channels.
    /// </summary>
    /// <param name="moduleKey">Notification module.</param>
    /// <param name="request">Notification payload.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task SendNotificationAsync(
        NotificationModule moduleKey,
        NotificationCreateRequest request,
        CancellationToken cancellationToken = default);
}

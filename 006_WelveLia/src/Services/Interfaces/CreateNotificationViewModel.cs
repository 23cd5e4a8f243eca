using WelveLia.Domain.Common.Enums;
using WelveLia.InputModels;

namespace WelveLia.Services.Interfaces;

public enum NotificationLevel
{
    Info,
    Error
}

/// <summary>
/// A system notification (no initiating request), e.g. from a background job.
/// </summary>
public class CreateNotificationViewModel
{
    public string? Title { get; set; }
    public string? Description { get; set; }
    public NotificationLevel NotificationLevel { get; set; }
    public string? UserId { get; set; }
}

public static class NotificationServiceExtensions
{
    /// <summary>
    /// Stores the notification through AddNotification; an error level goes out as an audit failure.
    /// </summary>
    public static Task AddNotificationAsync(this INotificationService service, CreateNotificationViewModel model)
        => service.AddNotification(new NotificationCreateRequest
        {
            Title = model.Title,
            Description = model.Description,
            Type = model.NotificationLevel == NotificationLevel.Error ? NotificationType.AuditFailure : NotificationType.TaskMining,
        });
}

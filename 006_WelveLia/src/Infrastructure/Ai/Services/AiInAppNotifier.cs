/*
 * Turns a monitoring notification into a notification request for exactly one recipient and hands
 * it to the general notification service, with a fixed notification type and a fixed project name.
 */
using WelveLia.AI.Services.Comparison.Monitoring;
using WelveLia.Domain.Common.Enums;
using WelveLia.InputModels;
using WelveLia.Services.Interfaces;

namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>
/// Адаптер внутреннего уведомления для мониторинга через
/// <see cref="INotificationService"/>.
/// </summary>
public sealed class AiInAppNotifier : IAiInAppNotifier
{
    private readonly INotificationService _notificationService;

    public AiInAppNotifier(INotificationService notificationService)
    {
        _notificationService = notificationService;
    }

    /// <inheritdoc />
    public async Task NotifyAsync(AiInAppNotification notification, CancellationToken cancellationToken)
    {
        // Body becomes the request's Description and ReferenceId its Identificator; the method
        // finishes when the task returned by AddNotification completes.
        await _notificationService.AddNotification(new NotificationCreateRequest
        {
            Type = NotificationType.AiMonitoringDirectiveNotification,
            Title = notification.Title,
            Description = notification.Body,
            Identificator = notification.ReferenceId,
            IdentificatorValue = 0,
            ProjectId = notification.ProjectId,
            ProjectName = "Мониторинг сравнений",
            // Единственный получатель уведомления.
            ToUsers = [notification.RecipientUserId]
        });
    }
}

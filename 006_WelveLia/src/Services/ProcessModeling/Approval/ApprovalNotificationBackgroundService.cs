/*
 * Drains a queue of approval notifications in a hosted background loop and hands each one to
 * IMasterNotificationService. ExecuteAsync runs until the host's stopping token is cancelled. On
 * every pass it opens a fresh DI scope, resolves the notification service from it, waits for the
 * next queue item and passes both to HandleNotificationAsync. That method maps the item to a
 * NotificationCreateRequest and sends it. Errors are logged and never end the loop.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Domain.Common.Enums;
using WelveLia.InputModels;
using WelveLia.Services.Interfaces.Core.Notification;
using WelveLia.Shared.Queues;

namespace WelveLia.Services.ProcessModeling.Approval;

/// <summary>
/// Background service that processes approval notifications from a queue and sends them to users
/// through the master notification service.
/// </summary>
public class ApprovalNotificationBackgroundService : BackgroundService
{
    private readonly ILogger<ApprovalNotificationBackgroundService> _logger;
    private readonly INotificationQueue<ApprovalNotificationQueueDto> _notificationQueue;
    /// <summary>
    /// Needed because this service lives for the whole host lifetime while
    /// IMasterNotificationService is resolved per scope, one scope per dequeued item.
    /// </summary>
    private readonly IServiceScopeFactory _serviceScopeFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="ApprovalNotificationBackgroundService"/> class.
    /// </summary>
    /// <param name="notificationQueue">The notification queue for approval notifications.</param>
    /// <param name="serviceScopeFactory">Factory for creating service scopes.</param>
    /// <param name="logger">Logger for diagnostic information.</param>
    public ApprovalNotificationBackgroundService(
        INotificationQueue<ApprovalNotificationQueueDto> notificationQueue,
        IServiceScopeFactory serviceScopeFactory,
        ILogger<ApprovalNotificationBackgroundService> logger)
    {
        _notificationQueue = notificationQueue;
        _serviceScopeFactory = serviceScopeFactory;
        _logger = logger;
    }

    /// <inheritdoc/>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Approval Notification Background Service is starting.");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The scope is created before the wait, so it stays open while DequeueAsync blocks
                // and is disposed after the item is handled, whether or not handling succeeded.
                using var scope = _serviceScopeFactory.CreateScope();
                var masterNotificationService = scope.ServiceProvider.GetRequiredService<IMasterNotificationService>();

                // Cancelling stoppingToken ends this wait with an OperationCanceledException,
                // which the first catch swallows; the while condition then exits the loop.
                var notification = await _notificationQueue.DequeueAsync(stoppingToken);
                await HandleNotificationAsync(notification, masterNotificationService, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Expected when service is stopping
            }
            catch (Exception ex)
            {
                // Any other failure, such as one from scope creation, service resolution or
                // dequeue, is logged and the loop moves on to the next item.
                _logger.LogError(ex, "Error occurred executing Approval Notification Background Service.");
            }
        }

        _logger.LogInformation("Approval Notification Background Service is stopping.");
    }

    /// <summary>
    /// Processes a single notification from the queue.
    /// </summary>
    /// <param name="notification">The notification to process.</param>
    /// <param name="masterNotificationService">Service that delivers the notification.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    private async Task HandleNotificationAsync(
     ApprovalNotificationQueueDto notification,
     IMasterNotificationService masterNotificationService,
     CancellationToken cancellationToken)
    {
        // Send failures are caught here, so one bad notification is logged and dropped without
        // being put back on the queue.
        try
        {
            var notificationCreateRequest = new NotificationCreateRequest
            {
                Type = NotificationType.Approval,
                ProcessName = notification.ProcessName,
                Identificator = notification.ProcessId,
                Description = notification.NotificationType.ToString(),
                ToUsers = notification.Recipients,
                InitiatorUserId = notification.InitiatorUserId,
                IsApproved = notification.IsApproved,
                HttpHostName = notification.HttpHostName
            };

            // All approval notifications are sent under NotificationModule.Map.
            await masterNotificationService.SendNotificationAsync(
                NotificationModule.Map,
                notificationCreateRequest,
                cancellationToken: cancellationToken);

            // Recipients is enumerated again here only to report how many users were addressed.
            _logger.LogDebug(
                "Successfully sent {NotificationType} notification for ProcessId: {ProcessId} to {RecipientCount} recipients",
                notification.NotificationType,
                notification.ProcessId,
                notification.Recipients.Count());
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to send {NotificationType} notification for ProcessId: {ProcessId}",
                notification.NotificationType,
                notification.ProcessId);
        }
    }
}

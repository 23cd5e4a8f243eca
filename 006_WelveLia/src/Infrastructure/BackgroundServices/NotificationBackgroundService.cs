/*
 * Runs a hosted loop that takes process-approval-changed notifications from a queue one at a time
 * and passes each ProcessId to SignalRService.ApprovalProcessUpdatedEvent. DequeueAsync waits on
 * the stopping token, so on shutdown it throws OperationCanceledException. The loop swallows that
 * exception, rechecks the token and exits. Send failures are caught and logged per notification
 * inside HandleNotificationAsync, so one bad notification does not stop the loop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Services;
using WelveLia.Shared.Queues;

namespace WelveLia.Infrastructure.BackgroundServices;

public class NotificationBackgroundService : BackgroundService
{
    private readonly ILogger<NotificationBackgroundService> _logger;
    private readonly INotificationQueue<ProcessAprovalChangedNotificationDto> _notificationQueue;
    private readonly SignalRService _signalRService;

    public NotificationBackgroundService(
        INotificationQueue<ProcessAprovalChangedNotificationDto> notificationQueue,
        SignalRService signalRService,
        ILogger<NotificationBackgroundService> logger)
    {
        _notificationQueue = notificationQueue;
        _signalRService = signalRService;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("Notification Background Service is starting.");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var notification = await _notificationQueue.DequeueAsync(stoppingToken);
                await HandleNotificationAsync(notification, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Ожидаемое завершение
            }
            catch (Exception ex)
            {
                // Any other exception is logged, and the loop goes straight back to the next
                // dequeue.
                _logger.LogError(ex, "Error occurred executing Notification Background Service.");
            }
        }

        _logger.LogInformation("Notification Background Service is stopping.");
    }

    private async Task HandleNotificationAsync(ProcessAprovalChangedNotificationDto notification, CancellationToken cancellationToken)
    {
        try
        {
            // Catching here lets the log entry carry the ProcessId, which the outer handler in
            // ExecuteAsync does not have.
            await _signalRService.ApprovalProcessUpdatedEvent(notification.ProcessId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send notification for ProcessId: {ProcessId}", notification.ProcessId);
        }
    }
}

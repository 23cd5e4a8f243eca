/*
 * Single-method contract that sends one AiInAppNotification and honours cancellation.
 */
namespace WelveLia.AI.Services.Comparison.Monitoring;

public interface IAiInAppNotifier
{
    Task NotifyAsync(AiInAppNotification notification, CancellationToken cancellationToken);
}

using WelveLia.AI.Models.Graph;

namespace WelveLia.AI.Services.Discovery.Actions.Channels;

/// <summary>
/// Транспорт для отправки уведомлений в конкретный тип канала.
/// Каждый транспорт регистрируется в DI и вызывается через SendNotificationExecutor.
/// </summary>
public interface IChannelTransport
{
    /// <summary>Тип канала, который обрабатывает этот транспорт.</summary>
    string ChannelType { get; }

    /// <summary>Отправить уведомление через канал.</summary>
    Task<ActionResult> SendAsync(
        NotificationChannel channel,
        NotificationPayload payload,
        CancellationToken cancellationToken);
}

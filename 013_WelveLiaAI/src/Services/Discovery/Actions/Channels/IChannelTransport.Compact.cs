/*
 * Pluggable delivery transport: each implementation reports the ChannelType it serves and sends a
 * NotificationPayload over a NotificationChannel, returning an ActionResult.
 */
using WelveLia.AI.Models.Graph;

namespace WelveLia.AI.Services.Discovery.Actions.Channels;

public interface IChannelTransport
{
    string ChannelType { get; }

    Task<ActionResult> SendAsync(NotificationChannel channel, NotificationPayload payload, CancellationToken cancellationToken);
}

using Microsoft.Extensions.DependencyInjection;
using WelveLia.Infrastructure.Queues;
using WelveLia.Services.ProcessModeling.Approval;
using WelveLia.Shared.Queues;

namespace WelveLia.Infrastructure.BackgroundServices;

internal static class Startup
{
    /// <summary>The background services that no business layer registers, and the queues they read.</summary>
    internal static IServiceCollection AddHostedServices(this IServiceCollection services) =>
        services.AddSingleton(typeof(INotificationQueue<>), typeof(NotificationQueue<>))
            .AddHostedService<NotificationBackgroundService>()
            .AddHostedService<ApprovalNotificationBackgroundService>();
}

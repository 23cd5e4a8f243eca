using Microsoft.Extensions.DependencyInjection;
using WelveLia.Services.ProcessModeling.Approval;

namespace WelveLia.Infrastructure.BackgroundServices;

internal static class Startup
{
    /// <summary>The background services that no business layer registers.</summary>
    internal static IServiceCollection AddHostedServices(this IServiceCollection services) =>
        services.AddHostedService<NotificationBackgroundService>()
            .AddHostedService<ApprovalNotificationBackgroundService>();
}

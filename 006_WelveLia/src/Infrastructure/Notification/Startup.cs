/*
 * Registers the notification services via services.AddNotification(). SmtpConnector is transient,
 * so each resolution gets a new one, while the builder, mail and notification services are scoped,
 * with one instance per scope.
 */
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Notification;

namespace WelveLia.Infrastructure.Notification;

public static class Startup
{
    public static IServiceCollection AddNotification(this IServiceCollection services)
    {
        services.AddTransient<ISmtpConnector, SmtpConnector>();
        services.AddScoped<INotificationMessageBuilder, NotificationMessageBuilder>();
        services.AddScoped<IMailService, MailService>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IMasterNotificationService, MasterNotificationService>();
        return services;
    }
}

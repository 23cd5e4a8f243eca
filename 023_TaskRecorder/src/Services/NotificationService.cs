using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using TaskRecorder.Shared.Services;

namespace TaskRecorder.Services;

/// <summary>
/// Shows the notification in the main window's corner; without a main window it is dropped.
/// </summary>
public class NotificationService : INotificationService
{
    private WindowNotificationManager? _manager;

    public void ShowNotification(string message, RecorderNotificationType type)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
            return;

        _manager ??= new WindowNotificationManager(window);
        _manager.Show(new Notification(null, message, type switch
        {
            RecorderNotificationType.Warning => NotificationType.Warning,
            RecorderNotificationType.Error => NotificationType.Error,
            _ => NotificationType.Information
        }));
    }
}

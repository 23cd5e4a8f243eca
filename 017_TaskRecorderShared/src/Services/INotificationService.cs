namespace TaskRecorder.Shared.Services;

public enum RecorderNotificationType
{
    Information,
    Warning,
    Error
}

public interface INotificationService
{
    void ShowNotification(string message, RecorderNotificationType type);
}

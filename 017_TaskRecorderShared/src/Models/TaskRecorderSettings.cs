/*
 * Two boolean switches: one requires administrator rights to exit, the other enables
 * notifications.
 */
namespace TaskRecorder.Shared.Models;

public class TaskRecorderSettings
{
    public bool IsRequireAdminForExit { get; set; }
    public bool EnabledNotifications { get; set; }
}

/*
 * Schedule settings: an enabled flag, a cron expression and a time zone id.
 */
namespace WelveLia.ViewModels.UserConnectors;

public sealed class CronSettingsRequest
{
    public bool IsEnabled { get; set; }
    public string Expression { get; set; }
    public string TimeZone { get; set; }
}

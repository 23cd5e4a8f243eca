namespace WelveLia.Domain.Core.Identity.Enitities;

/// <summary>
/// The cron schedule (with its time zone) on which a connector's users are loaded.
/// </summary>
public class UserConnectorLoadScheduler
{
    public int Id { get; set; }
    public int UserConnectorId { get; set; }
    public UserConnector UserConnector { get; set; }
    public bool IsEnabled { get; set; }
    public string? Expression { get; set; }
    public string? TimeZone { get; set; }
}

namespace WelveLia.DTOs.Core.Identity.UserConnector;

/// <summary>
/// DTO for specifying synchronization schedule settings.
/// </summary>
/// <param name="IsEnabled"> Cron enable/disable status </param>
/// <param name="Expression"> Cron expression </param>
/// <param name="TimeZone"> Cron time zone </param>
public sealed record CronSettingsDTO(bool IsEnabled, string? Expression, string? TimeZone);

namespace WelveLia.Infrastructure.BackgroundJobs;

/// <summary>
/// Состояния Hangfire-задачи
/// </summary>
public enum JobState
{
    /// <summary>
    /// Задача в обработке
    /// </summary>
    Processing = 0,

    /// <summary>
    /// Задача в очереди
    /// </summary>
    Enqueued = 1,

    /// <summary>
    /// Задача запланирована
    /// </summary>
    Scheduled = 2
}

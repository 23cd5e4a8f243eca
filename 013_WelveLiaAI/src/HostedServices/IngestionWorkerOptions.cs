namespace WelveLia.AI.HostedServices;

/// <summary>
/// DI-bound (Options pattern) configuration for the background ingestion worker.
/// Bound from the "Ai:IngestionWorker" configuration section.
/// </summary>
public sealed class IngestionWorkerOptions
{
    /// <summary>
    /// Configuration section name to bind from (e.g. appsettings.json "Ai:IngestionWorker").
    /// </summary>
    public const string SectionName = "Ai:IngestionWorker";

    /// <summary>
    /// Maximum number of concurrent processing jobs. Defaults to 1.
    /// </summary>
    public int MaxConcurrency { get; set; } = 1;

    /// <summary>
    /// Interval between polls for pending work. Defaults to 30s.
    /// </summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Maximum payload size in bytes handled inline. Defaults to 100 MiB.
    /// </summary>
    public long MaxInlineBytes { get; set; } = 104857600L;

    /// <summary>
    /// Interval between spool sweeps. Defaults to 1h.
    /// </summary>
    public TimeSpan SpoolSweepInterval { get; set; } = TimeSpan.FromHours(1);
}

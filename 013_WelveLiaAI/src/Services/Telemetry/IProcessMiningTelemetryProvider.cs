namespace WelveLia.AI.Services.Telemetry;

/// <summary>
/// Read boundary to process-mining telemetry.
/// </summary>
public interface IProcessMiningTelemetryProvider
{
    /// <summary>
    /// Returns aggregate telemetry. Per-project time-to-value figures come separately, as an array
    /// from GetProjectsTtvAsync.
    /// </summary>
    Task<WelveLia.AI.Models.Telemetry.ProcessMiningTelemetry> GetAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Per-project time-to-value metrics.
    /// </summary>
    Task<WelveLia.AI.Models.Telemetry.ProcessMiningProjectTtvMetrics[]> GetProjectsTtvAsync(
        CancellationToken cancellationToken);
}

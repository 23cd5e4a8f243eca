using WelveLia.Common.Interfaces;

namespace WelveLia.Services.Interfaces.Telemetry;

/// <summary>
/// Output is newline-delimited JSON, so readers split on lines instead of parsing one document.
/// </summary>
public interface IAnalyticMetricsCollector : IScopedService
{
    /// <summary>
    /// Collects metrics snapshot and writes one JSON object per line into destination stream.
    /// </summary>
    Task Collect(Stream destination, CancellationToken cancelToken);
}

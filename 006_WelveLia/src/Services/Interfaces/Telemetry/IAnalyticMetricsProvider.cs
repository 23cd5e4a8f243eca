using WelveLia.Common.Interfaces;

namespace WelveLia.Services.Interfaces.Telemetry;

/// <summary>
/// Builds pre-configured metrics snapshot.
/// </summary>
/// <typeparam name="TMetrics">Metrics snapshot type.</typeparam>
public interface IAnalyticMetricsProvider<TMetrics> : IScopedService
{
    /// <summary>
    /// Returns metrics snapshot.
    /// </summary>
    Task<TMetrics> GetMetrics(CancellationToken token);
}

/*
 * Named metrics source with a file extension that writes its metrics into a stream.
 */
using WelveLia.Common.Interfaces;

namespace WelveLia.Services.Interfaces.Telemetry;

public interface IAnalyticMetricsSource : IScopedService
{
    string Name { get; }
    string Extension { get; }
    ValueTask LoadMetrics(Stream destination, CancellationToken cancelToken);
}

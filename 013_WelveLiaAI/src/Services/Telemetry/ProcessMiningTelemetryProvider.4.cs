using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.Telemetry;

namespace WelveLia.AI.Services.Telemetry;

public sealed partial class ProcessMiningTelemetryProvider : IProcessMiningTelemetryProvider
{
    public async Task<ObservabilityTelemetry> GetObservabilityTelemetryAsync(
        CancellationToken cancellationToken = default)
    {
        // Only the mode and two presence flags are loaded, one row per process, and the null
        // checks run in the database. All three counts below therefore come from this single
        // snapshot.
        var processes = await this._dbContext.BusinessProcesses
            .AsNoTracking()
            .Select(process => new
            {
                process.Observability,
                HasResume = process.ObservabilityResumeAt != null,
                HasReason = process.ObservabilityReason != null
            })
            .ToListAsync(cancellationToken);

        return new ObservabilityTelemetry
        {
            ByMode = CountBy(processes, row => Normalize(row.Observability)),
            WithResumeScheduled = processes.Count(row => row.HasResume),
            WithReason = processes.Count(row => row.HasReason)
        };
    }

    public async Task<MonitoringTelemetry> GetMonitoringTelemetryAsync(
        CancellationToken cancellationToken = default)
    {
        // A new collector is built on every call over the same context.
        return await new ObservabilityTelemetryCollector(this._dbContext)
            .GetMonitoringTelemetryAsync(cancellationToken: cancellationToken);
    }
}

/*
 * Reports how business processes are set up for observability by loading one untracked snapshot of
 * every process and counting them by mode, by whether a resume time is set, and by whether a
 * reason is recorded.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.Telemetry;

namespace WelveLia.AI.Services.Telemetry;

public sealed partial class ProcessMiningTelemetryProvider : IProcessMiningTelemetryProvider
{
    private async Task<ObservabilityTelemetry> GetObservabilityAsync(CancellationToken cancellationToken)
    {
        // Projects just three values per row, with the null checks done in the query, so full
        // entities are never loaded.
        var processes = await dbContext.BusinessProcesses
            .AsNoTracking()
            .Select(process => new
            {
                process.Observability,
                HasResume = process.ObservabilityResumeAt != null,
                HasReason = process.ObservabilityReason != null
            })
            .ToListAsync(cancellationToken);

        // All three counts come from the same in-memory list, so they describe one consistent
        // snapshot.
        return new ObservabilityTelemetry
        {
            ByMode = CountBy(processes, row => Normalize(row.Observability)),
            WithResumeScheduled = processes.Count(row => row.HasResume),
            WithReason = processes.Count(row => row.HasReason)
        };
    }
}

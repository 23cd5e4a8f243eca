/*
 * Measures how far recorded work has been carried into other parts of the product, using two count
 * queries that run in the database. A process counts as digitized when at least one task recorder
 * project names it as its source, and a map counts as exported to canvas when any task recorder
 * project is linked to it.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Services.Telemetry.Sources.Statistic.Providers.TaskMining;

internal sealed class DigitizationMetricsProvider : IAnalyticMetricsProvider<DigitizationMetrics>, IScopedService
{
    private PSDatabaseContext _dataContext;

    public DigitizationMetricsProvider(PSDatabaseContext dataContext)
    {
        _dataContext = dataContext;
    }

    public async Task<DigitizationMetrics> GetMetrics(CancellationToken token)
    {
        // Null sources are dropped and duplicates collapsed, so three projects sharing one source
        // count as one.
        var digitizedProcesses = await _dataContext.TaskRecorderProjects
            .Where(x => x.SourceProjectId != null)
            .Select(x => x.SourceProjectId)
            .Distinct()
            .CountAsync(token);

        // Each map counts once, however many projects link to it.
        var exportedToCanvasCount = await _dataContext.Maps
            .CountAsync(x =>
                    x.TaskRecorderProjects.Count > 0
                , token
            );

        return new DigitizationMetrics
        {
            DigitizedProcessesCount = digitizedProcesses,
            ExportedToCanvasCount = exportedToCanvasCount,
        };
    }
}

/*
 * Computes process search statistics over the whole PSDatabaseContext with no split by run. It
 * takes two row counts through EF Core, then runs two raw SQL aggregate queries that return max,
 * average, median and min of processes found per log and of process rows per recorder. The queries
 * run in sequence on the scoped context, and each nullable aggregate falls back to 0 before
 * conversion to int.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Services.Telemetry.Sources.Statistic.Providers.TaskMining;

internal sealed class ProcessSearchMetricsProvider
    : IAnalyticMetricsProvider<ProcessSearchMetrics>, IScopedService
{
    private readonly PSDatabaseContext _dataContext;

    public ProcessSearchMetricsProvider(PSDatabaseContext dataContext)
    {
        _dataContext = dataContext;
    }

    public async Task<ProcessSearchMetrics> GetMetrics(CancellationToken token)
    {
        // 1. Counts
        var totalUniversalLogsCount = await _dataContext.UniversalRecorderLogs.CountAsync(token);
        // The per-log statistics below read the ProcessesFoundCount column stored on each log
        // rather than counting UniversalRecorderProcesses rows per log.
        var totalProcessesCount = await _dataContext.UniversalRecorderProcesses.CountAsync(token);

        // 2. ProcessesFoundCount Statistics (Min, Max, Avg, Median from UniversalRecorderLogs)
        // Executing raw SQL to get all stats efficiently
        var processesFound = await _dataContext.Database
            .SqlQueryRaw<MetricResult>(
                @"SELECT 
                   MAX(""ProcessesFoundCount"") as ""MaxValue"",
                   AVG(""ProcessesFoundCount"") as ""AvgValue"",
                   PERCENTILE_CONT(0.5) WITHIN GROUP (ORDER BY ""ProcessesFoundCount"") as ""MedianValue"",
                   MIN(""ProcessesFoundCount"") as ""MinValue""
                FROM ""BusinessKit"".""UniversalRecorderLogs""")
            .FirstOrDefaultAsync(token);

        // An aggregate without GROUP BY returns one row even on an empty table, with NULL in every
        // column, so these fallbacks yield zeros. PERCENTILE_CONT interpolates between the two
        // middle values (1, 2 gives 1.5). For a fractional value, Convert.ToInt32 rounds to
        // nearest with ties to even, so 1.5 and 2.5 both become 2.
        var maxProcessesPerLog = Convert.ToInt32(processesFound?.MaxValue ?? 0);
        var avgProcessesPerLog = Convert.ToInt32(processesFound?.AvgValue ?? 0);
        var medianProcessesPerLog = Convert.ToInt32(processesFound?.MedianValue ?? 0);
        var minProcessesPerLog = Convert.ToInt32(processesFound?.MinValue ?? 0);

        // 3. ProcessesFoundPerRecorder Statistics (Distribution of Process Counts per TaskRecorderId)
        var recorderStats = await _dataContext.Database
            .SqlQueryRaw<MetricResult>(
                @"SELECT 
                   MAX(""count_val"") as ""MaxValue"",
                   AVG(""count_val"") as ""AvgValue"",
                   PERCENTILE_CONT(0.5) WITHIN GROUP (ORDER BY ""count_val"") as ""MedianValue"",
                   MIN(""count_val"") as ""MinValue""
                FROM (
                   SELECT COUNT(*) as ""count_val""
                   FROM ""BusinessKit"".""UniversalRecorderProcesses""
                   WHERE ""TaskRecorderId"" IS NOT NULL
                   GROUP BY ""TaskRecorderId""
                ) AS subquery")
            .FirstOrDefaultAsync(token);

        // The inner query counts process rows, not distinct processes, per non-null
        // TaskRecorderId. Rows without a recorder are left out of these statistics, while
        // TotalProcessesCount still includes them.
        var processesPerRecorderMax = Convert.ToInt32(recorderStats?.MaxValue ?? 0);
        var processesPerRecorderAvg = Convert.ToInt32(recorderStats?.AvgValue ?? 0);
        var processesPerRecorderMedian = Convert.ToInt32(recorderStats?.MedianValue ?? 0);
        var processesPerRecorderMin = Convert.ToInt32(recorderStats?.MinValue ?? 0);

        return new ProcessSearchMetrics
        {
            TotalUniversalLogsCount = totalUniversalLogsCount,
            TotalProcessesCount = totalProcessesCount,
            ProcessesPerLogMax = maxProcessesPerLog,
            ProcessesPerLogAvg = avgProcessesPerLog,
            ProcessesPerLogMedian = medianProcessesPerLog,
            ProcessesPerLogMin = minProcessesPerLog,
            
            ProcessesFoundPerRecorderMax = processesPerRecorderMax,
            ProcessesFoundPerRecorderAvg = processesPerRecorderAvg,
            ProcessesFoundPerRecorderMedian = processesPerRecorderMedian,
            ProcessesFoundPerRecorderMin = processesPerRecorderMin
        };
    }
}

/*
 * Computes process search statistics per run from the task mining database, producing one
 * NewProcessSearchMetrics entry for each distinct RunId found among Models, in ascending RunId
 * order. For each run, GetMetrics loads trace-to-recorder pairs and process occurrences. It counts
 * processes found per trace and distinct processes found per recorder, then reduces both lists to
 * max, average, median and min through DistributionStats. Each run issues three queries on the
 * scoped context, awaited one after another.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;
using WelveLia.TaskMining.Persistence;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Services.Telemetry.Sources.Statistic.Providers.TaskMining;

public class NewProcessSearchMetricsProvider
    : IAnalyticMetricsProvider<List<NewProcessSearchMetrics>>, IScopedService
{
    private readonly TaskMiningDbContext _context;

    public NewProcessSearchMetricsProvider(TaskMiningDbContext context)
    {
        _context = context;
    }

    public async Task<List<NewProcessSearchMetrics>> GetMetrics(CancellationToken token)
    {
        var results = new List<NewProcessSearchMetrics>();

        // 1. Epoch runs (ordered by run ID)
        var epochs = await _context.Models
            .Select(x => x.RunId)
            .Distinct()
            .ToListAsync(token);

        // Runs come only from Models, so a RunId that appears in TraceTimes or occurrences but not
        // in Models gets no entry; the ordering is done in memory after Distinct.
        foreach (var epoch in epochs.Order())
        {
            // 2. Get all traces in this epoch
            var traces = await _context.TraceTimes
                .Where(trace => trace.RunId == epoch)
                .Select(trace => new { trace.TraceId, trace.RecorderId })
                .ToListAsync(token);

            var traceRecorderMap = new Dictionary<string, int?>();
            foreach (var trace in traces)
            {
                // TryAdd keeps the first RecorderId seen for a repeated TraceId, so each trace
                // counts once in TotalUniversalLogsCount and maps to a single recorder.
                traceRecorderMap.TryAdd(trace.TraceId, trace.RecorderId);
            }

            // 3. Get total EpisodeProcesses created in this epoch
            var totalProcessesCount = await _context.EpisodeProcesses
                .CountAsync(process => process.RunId == epoch, token);

            // 4. Map processes back to their source trace IDs via occurrences
            var occurrences = await _context.EpisodeProcessOccurrences
                .Where(occurrence => occurrence.RunId == epoch)
                .Select(occurrence => new { occurrence.TraceId, occurrence.EpisodeProcessId })
                .Distinct()
                .ToListAsync(token);

            // Occurrences were made distinct on (TraceId, EpisodeProcessId), so a process seen
            // several times in one trace counts once for that trace; traces with no occurrence
            // contribute 0 to the per-log list.
            var processesByTrace = occurrences
                .GroupBy(pair => pair.TraceId)
                .ToDictionary(group => group.Key, group => group.Select(pair => pair.EpisodeProcessId).ToList());

            // 5. Create a distribution of processes found per trace
            var processesPerLog = traceRecorderMap.Keys
                .Select(traceId => processesByTrace.GetValueOrDefault(traceId)?.Count ?? 0)
                .ToList();

            // 6. Group processes back into logical recorders based on their distinct RecorderId
            var processesByRecorder = new Dictionary<int, HashSet<int>>();
            // Occurrences whose trace has no TraceTimes row or a null RecorderId are skipped, and
            // the HashSet counts a process found in several traces of one recorder only once. Only
            // recorders with at least one occurrence get an entry, so this list holds no zeros.
            foreach (var pair in occurrences)
            {
                if (traceRecorderMap.TryGetValue(pair.TraceId, out var recorderId) && recorderId.HasValue)
                {
                    if (!processesByRecorder.TryGetValue(recorderId.Value, out var set))
                    {
                        processesByRecorder[recorderId.Value] = set = [];
                    }
                    set.Add(pair.EpisodeProcessId);
                }
            }

            // 7. Create a distribution of the number of processes discovered per logical recorder
            var processesPerRecorder = processesByRecorder.Values.Select(processIds => processIds.Count).ToList();

            var perLogStats = DistributionStats(processesPerLog);
            var perRecorderStats = DistributionStats(processesPerRecorder);

            // TotalProcessesCount counts every EpisodeProcesses row of the run, whether or not an
            // occurrence links it to a trace.
            results.Add(new NewProcessSearchMetrics
            {
                EpochId = epoch,
                ProcessSearchMetrics = new ProcessSearchMetrics
                {
                    TotalUniversalLogsCount = traceRecorderMap.Count,
                    ProcessesPerLogMax = perLogStats.Max,
                    ProcessesPerLogAvg = perLogStats.Avg,
                    ProcessesPerLogMedian = perLogStats.Median,
                    ProcessesPerLogMin = perLogStats.Min,
                    TotalProcessesCount = totalProcessesCount,
                    ProcessesFoundPerRecorderMax = perRecorderStats.Max,
                    ProcessesFoundPerRecorderAvg = perRecorderStats.Avg,
                    ProcessesFoundPerRecorderMedian = perRecorderStats.Median,
                    ProcessesFoundPerRecorderMin = perRecorderStats.Min
                }
            });
        }

        return results;
    }

    /// <summary>
    /// An empty list gives (0, 0, 0, 0); otherwise the average and an even-length median are
    /// truncated toward zero. For [7, 1, 4, 2]: sorted [1, 2, 4, 7], middle 2, median (2 + 4) / 2 =
    /// 3, average 14 / 4 = 3.5 → 3, max 7, min 1; for [1, 2] the median 1.5 becomes 1.
    /// </summary>
    private static (int Max, int Avg, int Median, int Min) DistributionStats(IReadOnlyList<int> values)
    {
        if (values.Count == 0)
        {
            return (0, 0, 0, 0);
        }

        var ordered = values.OrderBy(value => value).ToList();
        var middle = ordered.Count / 2;
        var median = ordered.Count % 2 == 1
            ? ordered[middle]
            : (ordered[middle - 1] + ordered[middle]) / 2d;

        return (
            ordered[^1],
            (int)(values.Sum() / (double)values.Count),
            (int)median,
            ordered[0]);
    }
}

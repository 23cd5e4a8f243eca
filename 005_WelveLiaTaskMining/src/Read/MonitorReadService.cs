/*
 * Builds the monitor list: one entry per non-deleted recorder, with an online status, process,
 * operation and FTE figures from the selected run, and an average working-day length taken from
 * its linked logs. GetMonitorsAsync computes per-recorder metrics first, then log ids per recorder
 * from metadata, then average log durations from those ids. It joins all three onto the recorder
 * rows in memory and sorts them by name. The log id map is also returned with the list.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.TaskMining.Models;
using WelveLia.TaskMining.Orchestration;
using WelveLia.TaskMining.Persistence;
using WelveLia.TaskMining.Read.Dtos;

namespace WelveLia.TaskMining.Read;

public class MonitorReadService
{
    /// <summary>
    /// FTE is routine seconds per distinct working day divided by this, so 57600 seconds over 2
    /// days gives 28800 / 28800 = 1.0.
    /// </summary>
    private const double FullWorkdaySeconds = 28800; // 8 hours

    private readonly TaskMiningDbContext _context;
    private readonly ModelStore _modelStore;

    public MonitorReadService(TaskMiningDbContext context, ModelStore modelStore)
    {
        _context = context;
        _modelStore = modelStore;
    }

    public async Task<MonitorReadResult> GetMonitorsAsync(CancellationToken cancellationToken)
    {
        var metrics = await BuildMetricsAsync(cancellationToken);
        var logIdsByRecorder = await BuildLogIdsAsync(cancellationToken);
        // Takes the log id map built just above as its input, so the two calls must stay in this
        // order.
        var avgWorkingDayByRecorder = await BuildAvgWorkingDaySecondsAsync(logIdsByRecorder, cancellationToken);

        // Only the projected columns are fetched; the dictionary lookups and DTO building run
        // after ToListAsync, in memory.
        var monitors = (await _context.Recorders
            .Where(recorder => !recorder.IsDeleted)
            .Select(recorder => new
            {
                recorder.Id,
                recorder.Name,
                recorder.Employee,
                recorder.Department,
                recorder.LastSeen
            })
            .ToListAsync(cancellationToken))
            .Select(recorder =>
            {
                // A recorder with no traces in the run is absent from metrics, so its counts and
                // FTE become 0; likewise a recorder with no positive-length logs gets 0 for the
                // average.
                var recorderMetrics = metrics.GetValueOrDefault(recorder.Id);

                return new MonitorListItemDto(
                    recorder.Id,
                    recorder.Name,
                    recorder.Employee,
                    recorder.Department,
                    StatusOf(recorder.LastSeen),
                    recorderMetrics?.ProcessesCount ?? 0,
                    recorderMetrics?.OperationsCount ?? 0,
                    recorderMetrics?.Fte ?? 0,
                    avgWorkingDayByRecorder.GetValueOrDefault(recorder.Id));
            })
            .OrderBy(monitor => monitor.Name)
            .ToList();

        return new MonitorReadResult(monitors, logIdsByRecorder);
    }

    /// <summary>
    /// Online only when the gap is strictly under two minutes; LastSeen is compared with UtcNow, so
    /// it must hold a UTC time.
    /// </summary>
    private static string StatusOf(DateTime lastSeen)
        => DateTime.UtcNow - lastSeen < TimeSpan.FromMinutes(2) ? "Online" : "Offline";

    private async Task<Dictionary<int, double>> BuildAvgWorkingDaySecondsAsync(
        IReadOnlyDictionary<int, IReadOnlyList<int>> logIdsByRecorder,
        CancellationToken cancellationToken)
    {
        // Logs shared by several recorders are fetched once; with no ids at all the query is
        // skipped.
        var allLogIds = logIdsByRecorder.Values.SelectMany(logIds => logIds).Distinct().ToList();
        if (allLogIds.Count == 0)
            return new Dictionary<int, double>();

        var durationByLog = (await _context.RecorderLogs
            .Where(log => allLogIds.Contains(log.Id))
            .Select(log => new { log.Id, log.StartTime, log.EndTime })
            .ToListAsync(cancellationToken))
            .ToDictionary(log => log.Id, log => (log.EndTime - log.StartTime).TotalSeconds);

        var avgByRecorder = new Dictionary<int, double>();
        foreach (var (recorderId, logIds) in logIdsByRecorder)
        {
            // Ids with no log row and logs whose end is not after their start are left out, and a
            // recorder left with no durations gets no entry at all.
            var workingDaySeconds = logIds
                .Where(durationByLog.ContainsKey)
                .Select(logId => durationByLog[logId])
                .Where(seconds => seconds > 0)
                .ToList();

            if (workingDaySeconds.Count > 0)
                avgByRecorder[recorderId] = workingDaySeconds.Average();
        }

        return avgByRecorder;
    }

    private async Task<Dictionary<int, IReadOnlyList<int>>> BuildLogIdsAsync(CancellationToken cancellationToken)
    {
        // Only rows that carry both ids count, and Distinct in the query drops repeated pairs.
        var rows = await _context.RecorderMetadata
            .Where(meta => meta.RecorderId != null && meta.UserTaskRecordId != null)
            .Select(meta => new { RecorderId = meta.RecorderId!.Value, LogId = meta.UserTaskRecordId!.Value })
            .Distinct()
            .ToListAsync(cancellationToken);

        return rows
            .GroupBy(row => row.RecorderId)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyList<int>)group.Select(row => row.LogId).Distinct().ToList());
    }

    private async Task<Dictionary<int, MonitorMetrics>> BuildMetricsAsync(CancellationToken cancellationToken)
    {
        // With no selected run every recorder falls back to zero metrics.
        var runId = await LatestRunIdAsync(cancellationToken);
        if (!runId.HasValue)
            return new Dictionary<int, MonitorMetrics>();

        var traces = await _context.TraceTimes
            .Where(trace => trace.RunId == runId.Value && trace.RecorderId != null)
            .Select(trace => new { RecorderId = trace.RecorderId!.Value, trace.TraceId, trace.TraceDate, trace.RoutineSeconds })
            .ToListAsync(cancellationToken);

        if (traces.Count == 0)
            return new Dictionary<int, MonitorMetrics>();

        var result = new Dictionary<int, MonitorMetrics>();

        foreach (var group in traces.GroupBy(trace => trace.RecorderId))
        {
            var traceIds = group.Select(trace => trace.TraceId).Distinct().ToList();
            // Traces without a date add no working day, but their seconds still enter the sum
            // below: three 3600-second traces dated D1, D1 and none give 10800 / 1 / 28800 =
            // 0.375.
            var workingDays = group
                .Where(trace => trace.TraceDate.HasValue)
                .Select(trace => trace.TraceDate!.Value)
                .Distinct()
                .Count();
            var workingSeconds = group.Sum(trace => trace.RoutineSeconds);
            var fte = workingDays == 0 ? 0 : workingSeconds / workingDays / FullWorkdaySeconds;

            // These run as two separate queries for each recorder, one after the other, because an
            // EF Core context does not allow concurrent operations.
            var processesCount = await ProcessesCountForTraces(runId.Value, traceIds, cancellationToken);
            var operationsCount = await OperationsCountForTraces(runId.Value, traceIds, cancellationToken);

            result[group.Key] = new MonitorMetrics(processesCount, operationsCount, fte);
        }

        return result;
    }

    /// <summary>
    /// Counts each distinct process once, however many of the given traces in the run it occurs in.
    /// </summary>
    private async Task<int> ProcessesCountForTraces(int runId, List<string> traceIds, CancellationToken cancellationToken)
    {
        return await _context.EpisodeProcessOccurrences
            .Where(occurrence => occurrence.RunId == runId && traceIds.Contains(occurrence.TraceId))
            .Select(occurrence => occurrence.EpisodeProcessId)
            .Distinct()
            .CountAsync(cancellationToken);
    }

    /// <summary>
    /// Counts each distinct operation once across the given traces in the run.
    /// </summary>
    private async Task<int> OperationsCountForTraces(int runId, List<string> traceIds, CancellationToken cancellationToken)
    {
        return await _context.TraceOperations
            .Where(record => record.RunId == runId && traceIds.Contains(record.TraceId))
            .Select(record => record.OperationId)
            .Distinct()
            .CountAsync(cancellationToken);
    }

    /// <summary>
    /// The run is whichever one the model store reports for the selected epoch, or null when there
    /// is none.
    /// </summary>
    private async Task<int?> LatestRunIdAsync(CancellationToken cancellationToken)
    {
        return await _modelStore.GetSelectedEpochRunIdAsync(cancellationToken);
    }
}

/*
 * Builds a showcase statistics snapshot for task mining from the task mining database, scoped to
 * the run that the model store reports as selected. GetMetrics asks the model store for that run
 * id, then fills each section of the block by calling the private builders one after another. Most
 * builders query rows for that run, and the shared Depth and Buckets helpers reduce the numbers to
 * summary figures. If no run is selected, an empty block is returned and no database queries run.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;
using WelveLia.TaskMining.Models;
using WelveLia.TaskMining.Orchestration;
using WelveLia.TaskMining.Persistence;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace WelveLia.Services.Telemetry.Sources.Statistic.Providers.TaskMining;

/// <summary>
/// Registered as a scoped service; the context and model store from the primary constructor are
/// kept in the two fields and used for every query.
/// </summary>
public class TaskMiningShowcaseMetricsProvider(TaskMiningDbContext context, ModelStore modelStore)
    : IAnalyticMetricsProvider<TaskMiningBlock>, IScopedService
{
    private TaskMiningDbContext _db = context;
    private ModelStore _model = modelStore;

    public async Task<TaskMiningBlock> GetMetrics(CancellationToken token)
    {
        int? runId = await _model.GetSelectedEpochRunIdAsync(token);
        // With no selected run, every section of the block keeps its default value.
        if (runId is null) return new TaskMiningBlock();

        // The builders are awaited one at a time because a single EF Core DbContext does not
        // support concurrent operations on the same instance.
        TaskMiningBlock block = new();
        block.Settings = await BuildSettingsAsync(token);
        block.Events = await BuildEventsAsync(runId.Value, token);
        block.Operations = await BuildOperationsAsync(runId.Value, token);
        block.Processes = await BuildProcessesAsync(runId.Value, token);
        block.Employees = await BuildEmployeesAsync(runId.Value, token);
        block.Automation = await BuildAutomationAsync(token);
        block.ModelHealth = await BuildModelHealthAsync(runId.Value, token);
        block.Funnel = await BuildFunnelAsync(token);
        return block;
    }

    private async Task<TaskMiningSettingsMetrics> BuildSettingsAsync(CancellationToken token)
    {
        int excludedApps = await _db.ExcludedApplications.CountAsync(token);
        // One timestamp per distinct RunId that has models, namely the latest CreatedAt in that
        // run, so the list's count is the number of trained runs.
        List<DateTime> epochStamps = await _db.Models.GroupBy(model => model.RunId)
            .Select(group => group.Max(model => model.CreatedAt)).ToListAsync(token);
        // Only runs with both StartedAt and FinishedAt are kept, so the later d!.Value cannot
        // fail; the cast to int truncates, e.g. 12.8 minutes becomes 12.
        List<int?> epochTimeLengths = await _db.Runs
            .Where(run => run.StartedAt != null && run.FinishedAt != null)
            .Select(run => ((int?)(run.FinishedAt!.Value - run.StartedAt!.Value).TotalMinutes))
            .ToListAsync(token);
        // This is a count of completed scheduled (Default-origin) runs, not a flag.
        int autoTraining = await _db.Runs.CountAsync(run => run.Origin == RunOrigin.Default && run.Status == RunStatus.Completed, token);
        // Age is measured against DateTime.UtcNow from the newest model timestamp and truncated to
        // whole days, e.g. 2.9 days gives 2.
        return new TaskMiningSettingsMetrics
        {
            ExcludedAppsCount = excludedApps,
            TrainingEpochsTotal = epochStamps.Count,
            CurrentEpochAgeDays = epochStamps.Count == 0 ? (int?)null : (int)(DateTime.UtcNow - epochStamps.Max()).TotalDays,
            TrainingDuration = Depth(epochTimeLengths.Select(d => (double)d!.Value)),
            AutoTrainingEnabled = autoTraining,
        };
    }

    private async Task<TaskMiningEventsMetrics> BuildEventsAsync(int runId, CancellationToken token)
    {
        var clusterRows = await _db.Clusters.Where(cluster => cluster.RunId == runId)
            .Select(cluster => new { cluster.LocalId, cluster.Size, cluster.UniqueSize, cluster.LlmName, cluster.IsMute })
            .ToListAsync(token);
        List<int> curated = await _db.ClusterNameCurations
            .Where(row => row.EpochRunId == runId && !row.IsOrphaned && row.ClusterLocalId != null)
            .Select(row => row.ClusterLocalId!.Value).ToListAsync(token);
        HashSet<int> curatedLocalIds = curated.ToHashSet();
        // A cluster counts as named if it has an LLM name or a non-orphaned curation row for its
        // local id in this run; a cluster with both is still counted once.
        int clustersNamedByLlm = clusterRows.Count(cluster => cluster.LlmName != null || curatedLocalIds.Contains(cluster.LocalId));
        int clustersTotal = clusterRows.Count;
        int uniqueTextsTotal = await _db.ClusterEventTexts.Where(text => text.RunId == runId).SumAsync(text => text.Count, token);
        int distinctApps = await DistinctAppsAsync(runId, token);
        return new TaskMiningEventsMetrics
        {
            ClustersTotal = clustersTotal,
            EventsTotal = clusterRows.Sum(cluster => cluster.Size),
            UniqueTextsTotal = uniqueTextsTotal,
            ClustersNamedByLlm = clustersNamedByLlm,
            ClustersNamedByLlmRatio = clustersTotal == 0 ? (double?)null : (double)clustersNamedByLlm / clustersTotal,
            ClustersRenamedManually = 0,
            EventsPerCluster = Depth(clusterRows.Select(cluster => (double)cluster.Size)),
            UniqueTextsPerCluster = Depth(clusterRows.Select(cluster => (double)cluster.UniqueSize)),
            DistinctAppsCount = distinctApps,
        };
    }

    private async Task<TaskMiningOperationsMetrics> BuildOperationsAsync(int runId, CancellationToken token)
    {
        var metricsOperations = await _db.Operations.Where(operation => operation.RunId == runId)
            .Select(operation => new { operation.LocalId, operation.AvgDurationS, operation.Sequence, operation.LlmName })
            .ToListAsync(token);
        // The length of each operation's Sequence array is what feeds ClustersPerOperation.
        IEnumerable<int> steps = metricsOperations.Select(operation => operation.Sequence.Length);
        return new TaskMiningOperationsMetrics
        {
            OperationsTotal = metricsOperations.Count,
            OperationsRenamedManually = 0,
            OperationDuration = Depth(metricsOperations.Select(operation => operation.AvgDurationS)),
            ClustersPerOperation = Depth(steps.Select(count => (double)count)),
        };
    }

    private async Task<TaskMiningProcessesMetrics> BuildProcessesAsync(int runId, CancellationToken token)
    {
        var metricsProcesses = await _db.EpisodeProcesses.Where(process => process.RunId == runId)
            .Select(process => new { process.LocalId, process.ThemeLocalId, process.AutomationPotential, process.Flow, process.VariantSequencesJson })
            .ToListAsync(token);
        var metricsThemes = await _db.ProcessThemes.Where(theme => theme.RunId == runId)
            .Select(theme => new { theme.LocalId, theme.TotalDurationS }).ToListAsync(token);
        // Maps each EpisodeProcessId to its occurrence count in this run; processes absent from
        // the map are counted as 0 below.
        Dictionary<int, int> occByProcess = (await _db.EpisodeProcessOccurrences
            .Where(occurrence => occurrence.RunId == runId).GroupBy(occurrence => occurrence.EpisodeProcessId)
            .Select(group => new { ProcessId = group.Key, Count = group.Count() })
            .ToListAsync(token)).ToDictionary(entry => entry.ProcessId, entry => entry.Count);
        // Processes without a theme are left out, and a theme with no processes produces no entry,
        // so ProcessesPerTheme only describes themes that have at least one process.
        List<int> themeSizes = metricsProcesses.Where(process => process.ThemeLocalId != null)
            .GroupBy(process => process.ThemeLocalId).Select(group => group.Count()).ToList();
        // Summed seconds are converted to hours with two decimals, e.g. 5400 s gives 1.5.
        double routineSeconds = metricsThemes.Sum(theme => theme.TotalDurationS);
        return new TaskMiningProcessesMetrics
        {
            ProcessesTotal = metricsProcesses.Count,
            ThemesTotal = metricsThemes.Count,
            ProcessesPerTheme = Depth(themeSizes.Select(count => (double)count)),
            RoutineHoursTotal = Math.Round(routineSeconds / 3600.0, 2),
            RoutineScoreBuckets = Buckets(metricsProcesses.Select(process => (double)process.AutomationPotential)),
            OccurrencesPerProcess = Depth(metricsProcesses.Select(process => (double)occByProcess.GetValueOrDefault(process.LocalId, 0))),
            DurationPerProcess = null,
            VariantsPerProcess = Depth(metricsProcesses.Select(process => (double)VariantCount(process.VariantSequencesJson))),
            ConnectivityBuckets = null,
            EmployeesPerProcess = null,
            ProcessesRenamedManually = 0,
        };
    }

    private async Task<TaskMiningEmployeesMetrics> BuildEmployeesAsync(int runId, CancellationToken token)
    {
        var traces = await _db.TraceTimes
            .Where(trace => trace.RunId == runId)
            .Select(trace => new { trace.RecorderId, trace.TraceId, trace.Department, trace.TraceDate })
            .ToListAsync(token);
        // Traces with no RecorderId are dropped here, so they are absent from every employee
        // figure, including DepartmentsCovered.
        var knownTraces = traces.Where(trace => trace.RecorderId != null).ToList();
        List<int> coveredEmployees = knownTraces.Select(t => t.RecorderId!.Value).Distinct().ToList();
        int totalEmployees = await _db.Recorders.CountAsync(recorder => !recorder.IsDeleted, token);
        List<string> traceIds = knownTraces.Select(t => t.TraceId).Distinct().ToList();
        // Distinct (trace, process) pairs, used to count how many different processes an employee
        // touched; repeated occurrences in one trace collapse to one pair.
        var occurrencePairs = await _db.EpisodeProcessOccurrences
            .Where(occurrence => occurrence.RunId == runId && traceIds.Contains(occurrence.TraceId))
            .Select(occurrence => new { occurrence.TraceId, occurrence.EpisodeProcessId }).Distinct()
            .ToListAsync(token);
        // Raw occurrence counts per trace, unlike the distinct pairs above, used for the per-day
        // rate.
        Dictionary<string, int> occurrencesByTrace = (await _db.EpisodeProcessOccurrences
            .Where(occurrence => occurrence.RunId == runId && traceIds.Contains(occurrence.TraceId))
            .GroupBy(occurrence => occurrence.TraceId)
            .Select(group => new { TraceId = group.Key, Count = group.Count() })
            .ToListAsync(token)).ToDictionary(entry => entry.TraceId, entry => entry.Count);
        List<double> processesPerEmployee = [];
        List<double> daysPerEmployee = [];
        List<double> occurrencesPerEmployeeDay = [];
        // One iteration per recorder. Example: traces on 2 distinct dates holding 6 occurrences
        // give 3 occurrences per day; if every TraceDate is null, days is 0 and the rate is
        // recorded as 0 instead of dividing.
        foreach (var group in knownTraces.GroupBy(trace => trace.RecorderId!.Value))
        {
            var groupTraceIds = group.Select(trace => trace.TraceId).Distinct().ToList();
            // Distinct is applied again across the recorder's traces, so a process seen in several
            // traces counts once.
            int processes = occurrencePairs.Where(pair => groupTraceIds.Contains(pair.TraceId)).Select(pair => pair.EpisodeProcessId).Distinct().Count();
            processesPerEmployee.Add(processes);
            int days = group.Where(trace => trace.TraceDate != null).Select(trace => trace.TraceDate!.Value).Distinct().Count();
            daysPerEmployee.Add(days);
            int occurrenceCount = groupTraceIds.Sum(id => occurrencesByTrace.GetValueOrDefault(id, 0));
            occurrencesPerEmployeeDay.Add(days == 0 ? 0 : (double)occurrenceCount / days);
        }
        return new TaskMiningEmployeesMetrics
        {
            EmployeesCovered = coveredEmployees.Count,
            EmployeesCoveredRatio = totalEmployees == 0 ? null : (double)coveredEmployees.Count / totalEmployees,
            ProcessesPerEmployee = Depth(processesPerEmployee),
            RoutineOpsPerEmployeeDay = Depth(occurrencesPerEmployeeDay),
            WorkingDaysPerEmployee = Depth(daysPerEmployee),
            DepartmentsCovered = knownTraces.Where(trace => trace.Department != null).Select(trace => trace.Department).Distinct().Count()
        };
    }

    private Task<TaskMiningAutomationMetrics> BuildAutomationAsync(CancellationToken token)
        => Task.FromResult(new TaskMiningAutomationMetrics());

    private Task<TaskMiningFunnelMetrics> BuildFunnelAsync(CancellationToken token)
        => Task.FromResult(new TaskMiningFunnelMetrics());

    private async Task<ModelHealthMetrics> BuildModelHealthAsync(int runId, CancellationToken token)
    {
        int total = await _db.Models.Where(model => model.RunId == runId).CountAsync(token);
        // This is 0 when the selected run has no models. Otherwise it counts the runs with models
        // whose id is at most the selected one.
        int upTo = total == 0 ? 0 : await _db.Models.Where(model => model.RunId <= runId)
            .Select(model => model.RunId).Distinct().CountAsync(token);
        // Example: models exist for runs 3, 5 and 8 and run 5 is selected, so the epoch number is
        // 2.
        return new ModelHealthMetrics
        {
            UnclusteredEventsRatio = null,
            OperationsNotInProcessRatio = null,
            CurrentEpochNumber = upTo,
        };
    }

    private async Task<int> DistinctAppsAsync(int runId, CancellationToken token)
    {
        return 0;
    }

    /// <summary>
    /// Returns null for no values; otherwise min, max and median come from a sorted copy, and for
    /// an even count the median is the mean of the two middle values, e.g. 4, 1, 3, 2 sorts to 1,
    /// 2, 3, 4, giving a median of 2.5.
    /// </summary>
    private static DepthMetrics? Depth(IEnumerable<double> values)
    {
        List<double> list = values.ToList();
        if (list.Count == 0) return null;
        List<double> sorted = list.OrderBy(value => value).ToList();
        int mid = sorted.Count / 2;
        double median = sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2.0;
        return new DepthMetrics { Max = sorted[^1], Avg = list.Average(), Median = median, Min = sorted[0] };
    }

    /// <summary>
    /// Returns null for no values; otherwise all three keys are present even when their count is 0.
    /// </summary>
    private static Dictionary<string, int>? Buckets(IEnumerable<double> values)
    {
        List<double> list = values.ToList();
        if (list.Count == 0) return null;
        Dictionary<string, int> counts = new() { ["0-33"] = 0, ["34-66"] = 0, ["67-100"] = 0 };
        foreach (double value in list)
        {
            // Upper bounds are inclusive and fractions fall to the next bucket, e.g. 33 goes to
            // "0-33" and 33.5 to "34-66"; values below 0 land in the first bucket and above 100 in
            // the last.
            string bucket = value <= 33 ? "0-33" : value <= 66 ? "34-66" : "67-100";
            counts[bucket]++;
        }
        return counts;
    }

    /// <summary>
    /// Counts the top-level elements of a JSON array, e.g. "[[1,2],[3]]" gives 2; null, blank,
    /// non-array roots and text that fails to parse all give 0.
    /// </summary>
    private static int VariantCount(string? variantSequencesJson)
    {
        if (string.IsNullOrWhiteSpace(variantSequencesJson)) return 0;
        try
        {
            using var document = JsonDocument.Parse(variantSequencesJson);
            return document.RootElement.ValueKind == JsonValueKind.Array ? document.RootElement.GetArrayLength() : 0;
        }
        catch { return 0; }
    }
}

/*
 * Builds the process analytics data for the run of the selected model: the date range of the
 * traces in scope and a summary of operations and processes. Each public method first fetches the
 * selected run id and resolves a trace scope from the filter. A missing run or an empty scope
 * yields an empty result. The summary aggregates operations and processes over the scope and
 * scores each object against maxima taken from the signals of the whole run. It then drops objects
 * outside the requested complexity bands before building the per-user, per-department, time share
 * and quadrant lists.
 */
using WelveLia.TaskMining.Orchestration;
using WelveLia.TaskMining.Persistence;
using WelveLia.TaskMining.Read.Dtos;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.TaskMining.Read;

// Reading service for the "Process analytics" section, over the run of the currently selected model.
// The trace scope is resolved from the filter; the complexity filter is applied per object here.
public class ProcessAnalyticsReadService
{
    // How many rows we send to client for users per task context.
    private const int TopUsersLimit = 25;

    // How many rows we send to client for Time share plot.
    private const int TopTimeShareLimit = 15;

    // How many rows we send to client for Process complexity vs automation potential plot.
    private const int TopQuadrantLimit = 50;
    
    private readonly TaskMiningDbContext _context;
    private readonly TraceScopeResolver _scopeResolver;
    private readonly OccurrenceAggregator _aggregator;
    private readonly ModelStore _modelStore;

    public ProcessAnalyticsReadService(TaskMiningDbContext context, TraceScopeResolver scopeResolver,
        OccurrenceAggregator aggregator, ModelStore modelStore)
    {
        _context = context;
        _scopeResolver = scopeResolver;
        _aggregator = aggregator;
        _modelStore = modelStore;
    }

    // Date range of the traces in scope.
    // From and To filters are omitted.
    public async Task<AnalyticsRangeDto> GetRangeAsync(
        AnalyticsFilter filter,
        IReadOnlySet<string>? allowedDepartments = null,
        CancellationToken cancellationToken = default)
    {
        // Without a run id there is nothing to query, so both early exits return a range with no
        // dates.
        int? runId = await CurrentRunIdAsync(cancellationToken);
        if (runId is null)
        {
            return new AnalyticsRangeDto(null, null);
        }

        // Clearing From and To keeps the returned range from being narrowed by the date selection
        // itself.
        TraceScope traceScope = await _scopeResolver.ResolveAsync(runId.Value,
            filter with { From = null, To = null }, allowedDepartments, cancellationToken);
        if (traceScope.TraceIds.Count == 0)
        {
            return new AnalyticsRangeDto(null, null);
        }

        // Copied into a List so EF Core can translate Contains into an IN clause; traces without a
        // date are excluded in the query.
        List<string> traceIds = traceScope.TraceIds.ToList();
        List<DateOnly> dates = await _context.TraceTimes
            .Where(trace => trace.RunId == runId.Value 
                && trace.TraceDate != null 
                && traceIds.Contains(trace.TraceId))
            .Select(trace => trace.TraceDate!.Value)
            .ToListAsync(cancellationToken);

        // Min and Max throw on an empty sequence, so the count check must come first.
        return dates.Count == 0
            ? new AnalyticsRangeDto(null, null)
            : new AnalyticsRangeDto(dates.Min(), dates.Max());
    }

    /// <summary>
    /// Computes header KPIs and one scope summary each for operations and for processes.
    /// </summary>
    public async Task<ProcessAnalyticsSummaryDto> GetSummaryAsync(AnalyticsFilter filter,
        IReadOnlySet<string>? allowedDepartments = null, CancellationToken cancellationToken = default)
    {
        int? runId = await CurrentRunIdAsync(cancellationToken);
        if (runId is null)
        {
            return EmptySummary();
        }

        TraceScope scope = await _scopeResolver.ResolveAsync(runId.Value, filter, allowedDepartments, cancellationToken);
        if (scope.TraceIds.Count == 0)
        {
            return EmptySummary();
        }

        IReadOnlyList<ObjectAggregate> operations = await _aggregator.AggregateOperationsAsync(runId.Value, scope, cancellationToken);
        IReadOnlyList<ObjectAggregate> processes = await _aggregator.AggregateProcessesAsync(runId.Value, scope, cancellationToken);
        // Signals are read for the whole run, not the scope, so the maxima do not move as the
        // filter narrows.
        IReadOnlyDictionary<int, ComplexitySignals> operationSignals =
            await _aggregator.RunOperationSignalsAsync(runId.Value, cancellationToken);
        IReadOnlyDictionary<int, ComplexitySignals> processSignals =
            await _aggregator.RunProcessSignalsAsync(runId.Value, cancellationToken);

        // Scores are keyed by LocalId, and ToDictionary throws if an aggregation yields the same
        // LocalId twice.
        Dictionary<int, int> operationScores = ScoreAll(operations, MaximaOf(operationSignals.Values));
        Dictionary<int, int> processScores = ScoreAll(processes, MaximaOf(processSignals.Values));

        // The header uses the lists before the complexity filter, so the KPI counts and duration
        // extremes ignore the selected bands.
        AnalyticsHeaderDto header = new(
            new AnalyticsKpiDto(operations.Count, processes.Count, CountEmployees(operations, processes)),
            MinMax(operations, item => item.TotalDurationS),
            MinMax(processes, item => item.TotalDurationS));

        return new ProcessAnalyticsSummaryDto(header, scope.WorkingDays,
            BuildScopeSummary(operations, operationScores, filter, scope),
            BuildScopeSummary(processes, processScores, filter, scope));
    }

    private static AnalyticsScopeSummaryDto BuildScopeSummary(IReadOnlyList<ObjectAggregate> objects,
        IReadOnlyDictionary<int, int> scores, AnalyticsFilter filter, TraceScope traceScope)
    {
        // An empty complexity set means no band filter. The indexer cannot miss because the scores
        // were built from this same list.
        IReadOnlyList<ObjectAggregate> filtered = filter.Complexity.Count == 0
            ? objects
            : objects.Where(item => filter.Complexity.Contains(ComplexityCalculator.BandOf(scores[item.LocalId]))).ToList();

        return new AnalyticsScopeSummaryDto(
            MinMax(filtered, aggregate => scores[aggregate.LocalId]),
            BuildCountByUser(filtered, traceScope),
            BuildTimeShare(filtered),
            BuildAvgByUser(filtered, traceScope),
            BuildAvgByDepartment(filtered, traceScope),
            BuildQuadrant(filtered, scores, traceScope.WorkingDays));
    }

    // Gets epoch run ID.
    private Task<int?> CurrentRunIdAsync(CancellationToken cancellationToken)
    {
        return _modelStore.GetSelectedEpochRunIdAsync(cancellationToken);
    }

    // Fixes the maxima across all business objects of the run, so one object's complexity is a single scalar.
    private static ComplexitySignals MaximaOf(IEnumerable<ComplexitySignals> signals)
    {
        // The list is materialised once so the three Max calls do not re-enumerate the source; an
        // empty run gives all-zero maxima.
        List<ComplexitySignals> list = signals.ToList();
        return list.Count == 0
            ? new ComplexitySignals(0, 0, 0)
            : new ComplexitySignals(list.Max(item => item.Length), list.Max(item => item.Variants), list.Max(item => item.Diversity));
    }

    // Score per object over this aggregation, using the fixed run-wide maxima.
    private static Dictionary<int, int> ScoreAll(IReadOnlyList<ObjectAggregate> objects, ComplexitySignals maxima)
    {
        return objects.ToDictionary(item => item.LocalId, item => ComplexityCalculator.Score(item.Signals, maxima));
    }

    // Distinct recorders; an employee working in both operations and processes counts once here.
    private static int CountEmployees(IReadOnlyList<ObjectAggregate> operations, IReadOnlyList<ObjectAggregate> processes)
    {
        // Recorder 7 appearing in two operations and one process counts once, because the keys are
        // merged before Distinct.
        return operations.Concat(processes).SelectMany(aggregate => aggregate.CountByRecorder.Keys).Distinct().Count();
    }

    private static AnalyticsMinMaxDto MinMax(IReadOnlyList<ObjectAggregate> objects, Func<ObjectAggregate, double> valueOf)
    {
        if (objects.Count == 0)
        {
            return new AnalyticsMinMaxDto(null, null);
        }

        // OrderBy is stable, so on ties the earliest object in the input becomes lowest and the
        // last tied one becomes highest; values 30, 10, 20 give lowest 10 and highest 30.
        List<ObjectAggregate> ordered = objects.OrderBy(valueOf).ToList();
        ObjectAggregate lowest = ordered[0];
        ObjectAggregate highest = ordered[^1];
        return new AnalyticsMinMaxDto(
            new AnalyticsExtremeDto(lowest.LocalId, lowest.Name, valueOf(lowest)),
            new AnalyticsExtremeDto(highest.LocalId, highest.Name, valueOf(highest)));
    }

    // Head by count in descending order.
    private static IReadOnlyList<AnalyticsUserCountDto> BuildCountByUser(IReadOnlyList<ObjectAggregate> objects, TraceScope scope)
    {
        // Counts are summed per recorder across all objects, so counts of 2 and 5 for recorder 3
        // give 7. A recorder missing from the scope gets a fallback name and a null department.
        return objects.SelectMany(aggregate => aggregate.CountByRecorder)
            .GroupBy(pair => pair.Key)
            .Select(group => new AnalyticsUserCountDto(group.Key,
                scope.Recorders.TryGetValue(group.Key, out RecorderInfo? recorder) ? recorder.Name : RecorderNameResolver.Fallback(group.Key),
                scope.Recorders.TryGetValue(group.Key, out recorder) ? recorder.Department : null,
                group.Sum(pair => pair.Value)))
            .OrderByDescending(row => row.Count).Take(TopUsersLimit).ToList();
    }

    // Top shares by total duration.
    private static IReadOnlyList<AnalyticsTimeShareDto> BuildTimeShare(IReadOnlyList<ObjectAggregate> objects)
    {
        // Raw total seconds are sent for the 15 longest objects, not fractions of a total.
        return objects.OrderByDescending(aggregate => aggregate.TotalDurationS).Take(TopTimeShareLimit)
            .Select(aggregate => new AnalyticsTimeShareDto(aggregate.LocalId, aggregate.Name, aggregate.TotalDurationS)).ToList();
    }

    // Per-user mean: total duration over total occurrences, grouped by recorder.
    private static IReadOnlyList<AnalyticsUserAvgDto> BuildAvgByUser(IReadOnlyList<ObjectAggregate> objects, TraceScope scope)
    {
        // Materialised once and then scanned again for each recorder group below.
        List<KeyValuePair<int, double>> durations = objects.SelectMany(aggregate => aggregate.DurationByRecorder).ToList();
        return objects.SelectMany(aggregate => aggregate.CountByRecorder)
            .GroupBy(pair => pair.Key)
            .Select(group =>
            {
                int count = group.Sum(pair => pair.Value);
                // Recorder 4 with counts 3 and 1 and durations 60 and 20 gets 80 / 4 = 20 seconds.
                // Recorders that have durations but no counts get no row.
                double totalDuration = durations.Where(pair => pair.Key == group.Key).Sum(pair => pair.Value);
                return new AnalyticsUserAvgDto(group.Key,
                    scope.Recorders.TryGetValue(group.Key, out RecorderInfo? recorder) ? recorder.Name : RecorderNameResolver.Fallback(group.Key),
                    count == 0 ? 0 : totalDuration / count);
            })
            .OrderByDescending(row => row.AvgDurationS).Take(TopUsersLimit).ToList();
    }

    // Average per recorder is duration / occurrences, these pairs re-grouped by their recorder's department.
    private static IReadOnlyList<AnalyticsDepartmentAvgDto> BuildAvgByDepartment(IReadOnlyList<ObjectAggregate> objects, TraceScope scope)
    {
        // Each count is paired with the duration of the same recorder in the same object, and a
        // missing duration counts as 0.
        return objects.SelectMany(aggregate => aggregate.CountByRecorder.Select(pair =>
                new { RecorderId = pair.Key, Count = pair.Value, Duration = aggregate.DurationByRecorder.GetValueOrDefault(pair.Key) }))
            .GroupBy(row => scope.Recorders.TryGetValue(row.RecorderId, out RecorderInfo? recorder)
                ? recorder.Department ?? "NO_DEPARTMENT"
                : "NO_DEPARTMENT")
            .Select(group =>
            {
                int count = group.Sum(row => row.Count);
                // The mean is weighted by occurrences. Recorders with 2 occurrences over 100 s and
                // 8 occurrences over 100 s give 200 / 10 = 20, not the mean of 50 and 12.5.
                return new AnalyticsDepartmentAvgDto(group.Key, count == 0 ? 0 : group.Sum(row => row.Duration) / count);
            })
            .OrderByDescending(row => row.AvgDurationS).ToList();
    }

    private static IReadOnlyList<AnalyticsQuadrantPointDto> BuildQuadrant(IReadOnlyList<ObjectAggregate> objects,
        IReadOnlyDictionary<int, int> scores, int workingDays)
    {
        // A missing score becomes 0. FTE is derived from total duration and the working days of
        // the scope, and the 50 points with the highest FTE are kept.
        return objects.Select(aggregate => new AnalyticsQuadrantPointDto(aggregate.LocalId, aggregate.Name,
                scores.GetValueOrDefault(aggregate.LocalId),
                ObjectFteCalculator.Fte(aggregate.TotalDurationS, workingDays),
                aggregate.AutomationPotential))
            .OrderByDescending(point => point.Fte).Take(TopQuadrantLimit).ToList();
    }

    // No selected run or no traces in scope, so nothing to aggregate over
    private static ProcessAnalyticsSummaryDto EmptySummary()
    {
        // Zero KPIs, no extremes and zero working days, with both scope summaries empty.
        return new ProcessAnalyticsSummaryDto(
            new AnalyticsHeaderDto(new AnalyticsKpiDto(0, 0, 0), new AnalyticsMinMaxDto(null, null), new AnalyticsMinMaxDto(null, null)),
            0, AnalyticsScopeSummaryDto.Empty, AnalyticsScopeSummaryDto.Empty);
    }
}

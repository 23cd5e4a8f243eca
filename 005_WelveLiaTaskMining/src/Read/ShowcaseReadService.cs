/*
 * Builds read-only dashboard views over the stored mining runs: a department-filterable KPI
 * summary for the selected epoch run, a health report for the newest run, run history, error
 * details and training controls. Every query is scoped by RunId, so figures from different runs
 * never mix. ModelStore decides which run is the selected epoch and which model is current, and
 * the database context supplies the rows. Status and origin enums are turned into lowercase
 * labels, and stored "from..to" period strings are parsed into dates by two helpers, one strict
 * and one lenient.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using WelveLia.TaskMining.Models;
using WelveLia.TaskMining.Orchestration;
using WelveLia.TaskMining.Persistence;
using WelveLia.TaskMining.Read.Dtos;

namespace WelveLia.TaskMining.Read;

public class ShowcaseReadService(TaskMiningDbContext context, ModelStore modelStore)
{
    private readonly TaskMiningDbContext _context = context;
    private readonly ModelStore _modelStore = modelStore;

    /// <summary>
    /// Asks ModelStore for the selected epoch run id; null means no epoch has been chosen yet.
    /// </summary>
    private async Task<int?> CurrentEpochRunIdAsync(CancellationToken cancellationToken) =>
        await _modelStore.GetSelectedEpochRunIdAsync(cancellationToken);

    /// <summary>
    /// Returns null when no epoch run is selected or its row is gone; otherwise it builds KPIs for
    /// that run, narrowed to one department when a filter resolves.
    /// </summary>
    public async Task<LatestShowcaseDto?> GetLatestAsync(string? department, CancellationToken cancellationToken)
    {
        var epochRunId = await CurrentEpochRunIdAsync(cancellationToken);
        if (epochRunId is null)
        {
            return null;
        }

        var run = await _context.Runs.FirstOrDefaultAsync(item => item.Id == epochRunId.Value, cancellationToken);
        if (run is null)
        {
            return null;
        }

        // A null filter means all departments; every filtered query below is built only when it is
        // non-null.
        var filter = DepartmentFilter.Resolve(department);
        // Uses the strict parser, so this run's Period must hold exactly two yyyy-MM-dd dates
        // joined by "..".
        var (periodFrom, periodTo) = ParsePeriod(run.Period);

        // The department list is never filtered, so the caller can always offer every department
        // seen in this run's traces.
        var departmentList = await _context.TraceTimes
            .Where(trace => trace.RunId == run.Id && trace.Department != null)
            .Select(trace => trace.Department ?? "NO_DEPARTMENT")
            .Distinct()
            .OrderBy(name => name)
            .ToListAsync(cancellationToken);

        var processesQuery = _context.EpisodeProcesses.Where(process => process.RunId == run.Id);
        if (filter is not null)
        {
            // A process counts for a department when any of its occurrences belongs to a trace
            // from that department. The subquery stays unexecuted and is composed into the outer
            // query.
            var deptOccurrences = _context.EpisodeProcessOccurrences
                    .Where(occurrence => occurrence.RunId == run.Id)
                .Join(
                    _context.TraceTimes.Where(trace => trace.RunId == run.Id && trace.Department == filter),
                    occurrence => occurrence.TraceId,
                    trace => trace.TraceId,
                    (occurrence, trace) => occurrence.EpisodeProcessId)
                .Distinct();
            processesQuery = processesQuery.Where(process => deptOccurrences.Contains(process.Id));
        }

        // Fetches each matching process's AutomationPotential; the list count is the process
        // count, and its mean becomes the first KPI.
        var processIds = await processesQuery
            .Select(process => process.AutomationPotential)
            .ToListAsync(cancellationToken);

        var operationsQuery = _context.Operations.Where(operation => operation.RunId == run.Id);
        if (filter is not null)
        {
            operationsQuery = operationsQuery.Where(operation => operation.Department == filter);
        }

        var operations = await operationsQuery.CountAsync(cancellationToken);

        var tracesQuery = _context.TraceTimes.Where(trace => trace.RunId == run.Id);
        if (filter is not null)
        {
            tracesQuery = tracesQuery.Where(trace => trace.Department == filter);
        }

        // Distinct non-null recorders within the filter; totalEmployees below ignores the filter,
        // so the pair gives a department share of the run's workforce.
        var employees = await tracesQuery
            .Where(trace => trace.RecorderId != null)
            .Select(trace => trace.RecorderId)
            .Distinct()
            .CountAsync(cancellationToken);
        var totalEmployees = await _context.TraceTimes
            .Where(trace => trace.RunId == run.Id && trace.RecorderId != null)
            .Select(trace => trace.RecorderId)
            .Distinct()
            .CountAsync(cancellationToken);
        // Sums RoutineSeconds over the filtered traces; the KPI converts this to hours.
        var totalDuration = await tracesQuery.SumAsync(trace => trace.RoutineSeconds, cancellationToken);

        // Math.Round uses banker's rounding, so potentials 40 and 55 average 47.5 and give 48. An
        // empty list gives 0 instead of throwing. A duration of 5400 seconds becomes 1.5 hours.
        var kpi = new KpiDto(
            processIds.Count == 0 ? 0 : (int)Math.Round(processIds.Average()),
            processIds.Count,
            operations,
            employees,
            totalEmployees,
            Math.Round(totalDuration / 3600d, 2));

        return new LatestShowcaseDto(
            run.Id,
            periodFrom,
            periodTo,
            run.FinishedAt,
            departmentList,
            kpi,
            await _modelStore.IsSelectedEpochCurrentAsync(cancellationToken));
    }

    /// <summary>
    /// Reports on the newest run by creation time, whatever its status, with the Id breaking ties,
    /// which may differ from the selected epoch run.
    /// </summary>
    public async Task<ModelHealthDto?> GetHealthAsync(CancellationToken cancellationToken)
    {
        var run = await _context.Runs
            .OrderByDescending(item => item.CreatedAt)
            .ThenByDescending(item => item.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (run is null)
        {
            return null;
        }

        // The lenient parser is used here, so a missing or malformed period yields null dates
        // rather than an exception.
        var (periodFrom, periodTo) = TryParsePeriod(run.Period);
        var traces = await _context.TraceTimes.CountAsync(trace => trace.RunId == run.Id, cancellationToken);
        var operations = await _context.Operations.CountAsync(operation => operation.RunId == run.Id, cancellationToken);
        var processes = await _context.EpisodeProcesses.CountAsync(process => process.RunId == run.Id, cancellationToken);
        var clusters = await _context.Clusters.CountAsync(cluster => cluster.RunId == run.Id, cancellationToken);
        var employees = await _context.TraceTimes
            .Where(trace => trace.RunId == run.Id && trace.RecorderId != null)
            .Select(trace => trace.RecorderId)
            .Distinct()
            .CountAsync(cancellationToken);
        var departments = await _context.TraceTimes
            .Where(trace => trace.RunId == run.Id && trace.Department != null)
            .Select(trace => trace.Department)
            .Distinct()
            .CountAsync(cancellationToken);

        var counts = new ProcessedCountsDto(traces, operations, processes, clusters, employees, departments);
        // The current model's run supplies fallback parameters and its own timings when the newest
        // run has none stored.
        var currentModel = await _modelStore.GetCurrentAsync(cancellationToken);
        var currentRun = currentModel is null
            ? null
            : await _context.Runs.FirstOrDefaultAsync(item => item.Id == currentModel.RunId, cancellationToken);

        // Parameter JSON comes from the newest run first and from the current model's run only
        // when the newest run's value is null.
        return new ModelHealthDto(
            run.Id,
            MapStatus(run.Status),
            periodFrom,
            periodTo,
            run.CreatedAt,
            run.StartedAt,
            run.FinishedAt,
            ModelVersionDisplay.FromStored(currentModel?.Version),
            RunErrorCodes.Read(run.ErrorText, run.Status),
            counts,
            ProcessingParametersDto.FromStored(run.EffectiveParamsJson ?? currentRun?.EffectiveParamsJson),
            ProcessingParametersDto.FromStored(run.DefaultParamsJson ?? currentRun?.DefaultParamsJson),
            OriginLabel(run.Origin),
            currentRun?.StartedAt,
            currentRun?.FinishedAt,
            currentModel?.ApplyErrorCode);
    }

    /// <summary>
    /// Lists up to limit runs, newest Id first, and then issues two count queries for each run.
    /// </summary>
    public async Task<IReadOnlyList<RunHistoryItemDto>> GetRunHistoryAsync(int limit, CancellationToken cancellationToken)
    {
        // HasError is computed in the database and is true only for a non-null, non-empty
        // ErrorText.
        var runs = await _context.Runs
            .OrderByDescending(run => run.Id)
            .Take(limit)
            .Select(run => new {
                run.Id,
                run.CreatedAt,
                run.Status,
                run.Origin,
                run.EffectiveParamsJson,
                HasError = run.ErrorText != null && run.ErrorText != ""
            })
            .ToListAsync(cancellationToken);

        var result = new List<RunHistoryItemDto>();
        foreach (var run in runs)
        {
            var operationCount = await _context.Operations.CountAsync(operation => operation.RunId == run.Id, cancellationToken);
            var clusterCount = await _context.Clusters.CountAsync(cluster => cluster.RunId == run.Id, cancellationToken);
            result.Add(new RunHistoryItemDto(
                run.Id,
                run.CreatedAt,
                MapStatus(run.Status),
                OriginLabel(run.Origin),
                ProcessingParametersDto.FromStored(run.EffectiveParamsJson),
                operationCount,
                clusterCount,
                run.HasError));
        }

        return result;
    }

    /// <summary>
    /// Returns the effective controls of the latest completed run that came from neither Apply nor
    /// Fixture, so applied or seeded runs do not set the training defaults.
    /// </summary>
    public async Task<ControlParams> GetTrainingControlsAsync(CancellationToken cancellationToken)
    {
        var json = await _context.Runs
            .AsNoTracking()
            .Where(run => run.Status == RunStatus.Completed
                && run.Origin != RunOrigin.Apply
                && run.Origin != RunOrigin.Fixture)
            .OrderByDescending(run => run.Id)
            .Select(run => run.EffectiveParamsJson)
            .FirstOrDefaultAsync(cancellationToken);

        // Falls back to the engine's default controls when no run matches (json is null) or
        // FromFlatJson yields null.
        return ControlParams.FromFlatJson(json) ?? ControlParams.FromEngine(Engine.Running.EngineSettings.Defaults.Controls);
    }

    /// <summary>
    /// Projects only the columns the error view needs and returns null for an unknown run id.
    /// </summary>
    public async Task<RunErrorDto?> GetRunErrorAsync(int runId, CancellationToken cancellationToken)
    {
        var run = await _context.Runs
            .Where(item => item.Id == runId)
            .Select(item => new
            {
                item.Id,
                item.Status,
                item.Period,
                item.CreatedAt,
                item.FinishedAt,
                item.ErrorText
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (run is null)
        {
            return null;
        }

        var (periodFrom, periodTo) = TryParsePeriod(run.Period);
        return new RunErrorDto(
            run.Id,
            MapStatus(run.Status),
            periodFrom,
            periodTo,
            run.CreatedAt,
            run.FinishedAt,
            RunErrorCodes.Read(run.ErrorText, run.Status));
    }

    /// <summary>
    /// True while any run is queued or running, across all runs.
    /// </summary>
    public async Task<bool> HasActiveRunAsync(CancellationToken cancellationToken) =>
        await _context.Runs.AnyAsync(
            run => run.Status == RunStatus.Queued || run.Status == RunStatus.Running,
            cancellationToken);

    /// <summary>
    /// Any status without a case is reported as "queued".
    /// </summary>
    public static string MapStatus(RunStatus status) => status switch
    {
        RunStatus.Queued => "queued",
        RunStatus.Running => "running",
        RunStatus.Completed => "completed",
        RunStatus.Failed => "failed",
        RunStatus.Cancelled => "cancelled",
        _ => "queued",
    };

    /// <summary>
    /// Returns a pair of nulls for blank input, anything that does not split into exactly two
    /// parts, or a part that is not a yyyy-MM-dd date.
    /// </summary>
    public static (DateOnly? PeriodFrom, DateOnly? PeriodTo) TryParsePeriod(string? period)
    {
        if (string.IsNullOrWhiteSpace(period))
        {
            return (null, null);
        }

        // RemoveEmptyEntries means a leading or trailing ".." leaves one part, which is rejected
        // by the count check.
        var parts = period.Split("..", StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2)
        {
            return (null, null);
        }

        if (DateOnly.TryParseExact(parts[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var from)
            && DateOnly.TryParseExact(parts[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var to))
        {
            return (from, to);
        }

        return (null, null);
    }

    /// <summary>
    /// Apply and every other origin without a case share the "default" label.
    /// </summary>
    private static string OriginLabel(RunOrigin origin) => origin switch
    {
        RunOrigin.Manual => "manual",
        RunOrigin.Fixture => "fixture",
        _ => "default",
    };

    /// <summary>
    /// Assumes a well-formed period: fewer than two parts or a bad date makes it throw instead of
    /// returning nulls.
    /// </summary>
    private static (DateOnly PeriodFrom, DateOnly PeriodTo) ParsePeriod(string period)
    {
        var parts = period.Split("..", StringSplitOptions.RemoveEmptyEntries);
        var from = DateOnly.ParseExact(parts[0], "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var to = DateOnly.ParseExact(parts[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return (from, to);
    }
}

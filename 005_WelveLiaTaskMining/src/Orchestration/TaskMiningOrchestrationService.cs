using System.Diagnostics;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.TaskMining.Engine.Events;
using WelveLia.TaskMining.Engine.Running;
using WelveLia.TaskMining.Engine.Vectors;
using WelveLia.TaskMining.Events;
using WelveLia.TaskMining.Ingest;
using WelveLia.TaskMining.Matching;
using WelveLia.TaskMining.Models;
using WelveLia.TaskMining.Persistence;
using WelveLia.TaskMining.Read;
using WelveLia.TaskMining.Read.Prompts;

namespace WelveLia.TaskMining.Orchestration;

/// <summary>
/// Runs the engine on the recorded events of the processing window (processing start .. yesterday):
/// training makes a new epoch (bundle ingested, model stored, older epochs evicted); the scheduled
/// run applies the current model to the days after its window, or trains once the cold-start gate passes.
/// </summary>
public class TaskMiningOrchestrationService(
    TaskMiningDbContext context,
    CSharpEngineRunner runner,
    BundleIngestService bundleIngest,
    ApplyIngestService applyIngest,
    ModelStore modelStore,
    HashCacheStore hashCache,
    TraceUserMatchingService matching,
    DepartmentMapBuilder departmentMap,
    ShowcaseReadService showcase,
    SearchSettingsService searchSettings,
    PromptService prompts,
    IClickHouseConnectionProvider clickHouse,
    IColdStartMetricsProvider coldStartMetrics,
    ITaskMiningAiClients aiClients,
    IOptions<TaskMiningProcessingSettings> options,
    ILogger<TaskMiningOrchestrationService> logger) : ITaskMiningOrchestrationService
{
    private readonly TaskMiningProcessingSettings _settings = options.Value;

    /// <summary>Vectors of two embedders are not comparable, so a model applies only under the embedder it was trained with.</summary>
    public static bool IsEmbedderCompatible(string current, string trained) =>
        string.Equals(current, trained, StringComparison.Ordinal);

    public async Task RunScheduledAsync(CancellationToken cancellationToken)
    {
        // A fixture epoch has no artifact, so there is nothing to apply and it counts as a cold start.
        if (await modelStore.GetCurrentAsync(cancellationToken) is { Artifact.Length: > 0 } model)
        {
            await ApplyCatchUpAsync(model, cancellationToken);
            return;
        }
        var (from, to) = await WindowAsync(cancellationToken);
        var metrics = new ColdStartMetrics(
            await coldStartMetrics.GetEventCountAsync(from, to, cancellationToken),
            await context.RecorderMetadata.Where(m => m.RecorderId != null).Select(m => m.RecorderId).Distinct().CountAsync(cancellationToken));
        var decision = ColdStartGate.Evaluate(metrics, new ColdStartThresholds(
            _settings.ColdStartMinEvents, _settings.ColdStartMinActiveRecorders, _settings.ColdStartMinEventsPerRecorder));
        if (!decision.Passed)
        {
            logger.LogInformation("TaskMining: обучение отложено: {Reason}", decision.Reason);
            return;
        }
        await TrainAsync(null, RunOrigin.Default, cancellationToken);
    }

    public Task RunWithParamsAsync(string? effectiveParamsJson, CancellationToken cancellationToken) =>
        TrainAsync(effectiveParamsJson ?? "", RunOrigin.Manual, cancellationToken);

    public Task RunTrainNowAsync(CancellationToken cancellationToken) =>
        TrainAsync(null, RunOrigin.Default, cancellationToken);

    /// <summary>Trains on the window; null parameters take the controls of the last completed training.</summary>
    private async Task TrainAsync(string? paramsJson, RunOrigin origin, CancellationToken cancellationToken)
    {
        var (from, to) = await WindowAsync(cancellationToken);
        paramsJson ??= (await showcase.GetTrainingControlsAsync(cancellationToken)).ToFlatJson();
        var run = await StartRunAsync($"{from:yyyy-MM-dd}..{to:yyyy-MM-dd}", origin, paramsJson, cancellationToken);
        var tracker = new RunStageTracker(run.Id, logger);
        try
        {
            // Unreadable parameters fail the run as invalid_parameters.
            var controls = ControlParams.FromFlatJson(paramsJson) ?? throw new ArgumentException("Параметры обработки не разобраны.");
            var defaults = EngineSettings.Defaults.With(controls.ToEngine());
            var settings = defaults with
            {
                Alphabet = defaults.Alphabet with
                {
                    ExcludeProcessNames = [.. defaults.Alphabet.ExcludeProcessNames, .. await searchSettings.GetBlacklistAsync(cancellationToken)],
                    MaxTrainUnique = _settings.MaxTrainUnique ?? defaults.Alphabet.MaxTrainUnique,
                    PerDepartmentQuota = _settings.PerDepartmentQuota ?? defaults.Alphabet.PerDepartmentQuota,
                },
                Naming = defaults.Naming with { PromptOverrides = await prompts.GetOverridesAsync(cancellationToken) },
            };
            var debug = _settings.RunDebugDirectory(run.Id) ?? "";
            var result = await runner.TrainAsync(CreateEventSource(from, to), await CreateVectorStoreAsync(run.Id, await EmbedderModelAsync(cancellationToken), cancellationToken),
                await DepartmentsAsync(cancellationToken), settings, debug, new EngineRunProgress(tracker), cancellationToken);

            await tracker.BeginStageAsync("ingest", cancellationToken);
            await bundleIngest.IngestAsync(run.Id, EngineBundleMapper.Training(result, origin == RunOrigin.Manual), cancellationToken);
            await matching.MatchAsync(run.Id, cancellationToken);
            await modelStore.SaveEngineArtifactAsync(run.Id, result.ModelArtifact, DateTime.UtcNow, cancellationToken);
            await tracker.EndStageAsync("ingest", cancellationToken);
            run.QualityMetricsJson = result.Quality.ToJson();
            await FinishAsync(run, tracker, null, cancellationToken);
            await modelStore.ApplyRetentionAsync(EpochRetention.DefaultKeepCount, cancellationToken);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            logger.LogError(error, "TaskMining: прогон {RunId} завершился ошибкой", run.Id);
            await FinishAsync(run, tracker, error, CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            run.ErrorText = RunErrorCodes.Stopped;
            await FinishAsync(run, tracker, null, CancellationToken.None, RunStatus.Cancelled);
            throw;
        }
    }

    /// <summary>
    /// Applies the model day by day to the days after its window up to yesterday, at most
    /// ApplyCatchUpMaxDays days and ApplyCatchUpBudgetMinutes of wall clock; applied days are skipped.
    /// </summary>
    private async Task ApplyCatchUpAsync(TaskMiningModel current, CancellationToken cancellationToken)
    {
        var epochRun = await context.Runs.AsNoTracking().FirstAsync(r => r.Id == current.RunId, cancellationToken);
        var (_, to) = await WindowAsync(cancellationToken);
        var day = (ShowcaseReadService.TryParsePeriod(epochRun.Period).PeriodTo ?? to).AddDays(1);
        if (day > to)
            return;
        var run = await StartRunAsync($"{day:yyyy-MM-dd}..{to:yyyy-MM-dd}", RunOrigin.Apply, epochRun.EffectiveParamsJson, cancellationToken);
        var tracker = new RunStageTracker(run.Id, logger);
        try
        {
            var model = Engine.Model.ModelFormat.Read(current.Artifact);
            var store = await CreateVectorStoreAsync(run.Id, current.EmbedderModel, cancellationToken);
            var departments = await DepartmentsAsync(cancellationToken);
            var clock = Stopwatch.StartNew();
            for (var count = 0; day <= to && count < _settings.ApplyCatchUpMaxDays
                && clock.Elapsed.TotalMinutes < _settings.ApplyCatchUpBudgetMinutes; day = day.AddDays(1), count++)
            {
                if (await context.AppliedDays.AnyAsync(a => a.EpochRunId == current.RunId && a.Day == day, cancellationToken))
                    continue;
                await tracker.AppendLogAsync($"apply {day:yyyy-MM-dd}", cancellationToken);
                var applied = await runner.ApplyAsync(model, CreateEventSource(day, day), store, departments,
                    await hashCache.LoadAsync(current.RunId, cancellationToken), cancellationToken);
                var bundle = EngineBundleMapper.Apply(applied);
                await applyIngest.IngestDayAsync(current.RunId, day, bundle.OperationDays, bundle.TraceOperations,
                    bundle.TraceTimes, bundle.ClusterDays, bundle.EpisodeOccurrences, cancellationToken);
                await hashCache.PersistNewAsync(current.RunId, applied.NewCacheEntries, cancellationToken);
            }
            await matching.MatchAsync(current.RunId, cancellationToken);
            await FinishAsync(run, tracker, null, cancellationToken);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            logger.LogError(error, "TaskMining: применение модели (прогон {RunId}) завершилось ошибкой", run.Id);
            await FinishAsync(run, tracker, error, CancellationToken.None);
        }
    }

    /// <summary>Raw events of the window (both days inclusive), read from ClickHouse.</summary>
    protected virtual IEventSource CreateEventSource(DateOnly from, DateOnly to) =>
        new ClickHouseEventSource(clickHouse.ConnectionString, from, to);

    /// <summary>The embedder model's vectors, kept in ClickHouse.</summary>
    protected virtual async Task<IVectorStore> CreateVectorStoreAsync(int runId, string embedderModel, CancellationToken cancellationToken)
    {
        await EmbeddingStoreSchema.EnsureAsync(clickHouse.ConnectionString, cancellationToken);
        return new ClickHouseVectorStore(clickHouse.ConnectionString, embedderModel, runId.ToString(CultureInfo.InvariantCulture));
    }

    private async Task<string> EmbedderModelAsync(CancellationToken cancellationToken)
    {
        using var clients = await aiClients.CreateAsync(false, cancellationToken);
        return clients.EmbedderModel;
    }

    /// <summary>Processing start .. yesterday (UTC).</summary>
    private async Task<(DateOnly From, DateOnly To)> WindowAsync(CancellationToken cancellationToken) =>
        (await searchSettings.GetProcessingStartAsync(cancellationToken), DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-1));

    private async Task<IReadOnlyDictionary<long, string>> DepartmentsAsync(CancellationToken cancellationToken)
    {
        var traceIds = await context.RecorderMetadata
            .Where(m => m.UserTaskRecordId != null && m.RecorderId != null)
            .Select(m => m.UserTaskRecordId!.Value).Distinct().ToListAsync(cancellationToken);
        var map = await departmentMap.BuildAsync(traceIds, cancellationToken);
        return map.ToDictionary(pair => long.Parse(pair.Key, CultureInfo.InvariantCulture), pair => pair.Value.Department);
    }

    private async Task<TaskMiningRun> StartRunAsync(string period, RunOrigin origin, string? paramsJson, CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        var run = new TaskMiningRun
        {
            Period = period,
            Status = RunStatus.Running,
            Origin = origin,
            StartedAt = now,
            CreatedAt = now,
            BundleVersion = EngineBundleMapper.BundleVersion,
            EffectiveParamsJson = paramsJson,
            DefaultParamsJson = ControlParams.FromEngine(EngineSettings.Defaults.Controls).ToFlatJson(),
        };
        context.Runs.Add(run);
        await context.SaveChangesAsync(cancellationToken);
        return run;
    }

    private async Task FinishAsync(TaskMiningRun run, RunStageTracker tracker, Exception? error,
        CancellationToken cancellationToken, RunStatus? status = null)
    {
        run.Status = status ?? (error is null ? RunStatus.Completed : RunStatus.Failed);
        if (error is not null)
            run.ErrorText = RunErrorCodes.FromException(error);
        run.FinishedAt = DateTime.UtcNow;
        // A failed write leaves tracked rows behind; only the run row is written here.
        foreach (var entry in context.ChangeTracker.Entries().Where(e => e.Entity != run && e.State != EntityState.Unchanged).ToList())
            entry.State = EntityState.Detached;
        await context.SaveChangesAsync(cancellationToken);
        await tracker.FinalizeAsync(cancellationToken, run.Status);
    }
}

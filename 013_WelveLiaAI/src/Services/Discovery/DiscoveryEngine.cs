/*
 * Runs discovery pipelines as chains of signals. A start method checks the business process's
 * observability mode, registers an in-memory DiscoveryContext, writes a DiscoveryPipelineRun row
 * and emits a first signal into an unbounded channel. RunAsync drains the channel and handles each
 * signal on its own task, limited by a shared semaphore; every module whose ReactsTo lists the
 * signal type runs against the shared context and may emit further signals. A per-context count of
 * emitted but unsettled signals decides completion: at zero the run is finalized, its row and
 * result snapshots saved, and notifications sent. Initialize must build the routing table before
 * signals are processed, and updates to an existing run row go through the context's PersistGate.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.BusinessProcesses;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Models.Intelligence;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.BusinessProcesses;
using WelveLia.AI.Services.Intelligence;
using WelveLia.AI.Services.Ingestion;
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.Backtest;
using WelveLia.Mining.Models.Forecast;
using WelveLia.Mining.Models.Kpi;
using WelveLia.Mining.Models.Risk;
using WelveLia.Mining.Models.StableLayout;
using WelveLia.Mining.Abstractions;
using WelveLia.Application.Interfaces;
using WelveLia.Application.DTOs.Intelligence;
using AiBlock = WelveLia.Application.DTOs.Intelligence.AiBlock;
using InsightBlock = WelveLia.Application.DTOs.Intelligence.InsightBlock;
using InsightMetric = WelveLia.Application.DTOs.Intelligence.InsightMetric;
using AiStructuredMessage = WelveLia.Application.DTOs.Intelligence.AiStructuredMessage;
using AiMessageContext = WelveLia.Application.DTOs.Intelligence.AiMessageContext;
using AiSurface = WelveLia.Application.DTOs.Intelligence.AiSurface;
using AiPriority = WelveLia.Application.DTOs.Intelligence.AiPriority;
namespace WelveLia.AI.Services.Discovery;

/// <summary>
/// Discovery Engine — центральный диспетчер на event-driven цепочке сигналов.
/// </summary>
public sealed class DiscoveryEngine : IDiscoveryLauncher
{
    /// <summary>Сколько терминальные контексты хранятся в памяти после завершения.</summary>
    private static readonly TimeSpan ContextRetentionPeriod = TimeSpan.FromHours(2);

    /// <summary>
    /// Each database or module use opens its own scope from this factory, so DbContext and module
    /// instances live only for one call and the engine holds no scoped instance.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<DiscoveryEngine> _logger;
    /// <summary>
    /// Optional; when null, the module start, complete and fail notifications, the
    /// pipeline-completed event and the proactive alerts are all skipped.
    /// </summary>
    private readonly ISignalRNotificationService? _signalR;
    /// <summary>
    /// Unbounded, so Emit never waits; TryWrite on it fails only after the writer has been
    /// completed.
    /// </summary>
    private readonly Channel<Signal> _signals = Channel.CreateUnbounded<Signal>();
    /// <summary>
    /// Live contexts by Id. Entries are added at start, removed when the start row cannot be
    /// written, and otherwise dropped only by EvictCompletedContexts once terminal and past the
    /// retention period.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DiscoveryContext> _contexts = new();
    /// <summary>
    /// One limit shared by every context: a signal of one run can wait behind signals of another
    /// run.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(3);
    /// <summary>
    /// Receives the finished context in FinalizePipelineAsync; only runs that reached Completed are
    /// saved there.
    /// </summary>
    private readonly IDiscoveryContextStore _contextStore;

    /// <summary>
    /// Таблица маршрутизации: тип сигнала -> имена модулей, которые на него реагируют.
    /// Несколько модулей могут слушать один тип сигнала; выполняются все.
    /// </summary>
    private Dictionary<string, HashSet<string>> _routingTable = new();

    /// <summary>
    /// Число сигналов контекста, эмитированных, но ещё не обработанных. Когда
    /// счётчик обнуляется, контекст достиг квиесценции и помечается Completed.
    /// AddOrUpdate защищает от гонки между Emit (inc) и ProcessSignal (dec).
    /// </summary>
    private readonly ConcurrentDictionary<Guid, int> _pendingSignals = new();

    /// <summary>
    /// signalR defaults to null so the engine can be built without a SignalR service.
    /// </summary>
    public DiscoveryEngine(
        IServiceScopeFactory scopeFactory,
        ILogger<DiscoveryEngine> logger,
        IDiscoveryContextStore contextStore,
        ISignalRNotificationService? signalR = null)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _contextStore = contextStore;
        _signalR = signalR;
    }

    /// <summary>
    /// Builds the routing table from the registered modules' names and ReactsTo lists and swaps it
    /// in as a new dictionary. Until it has run, the table is empty, so every signal takes the
    /// no-route branch of ProcessSignalAsync and no module runs.
    /// </summary>
    public void Initialize()
    {
        // The module instances resolved here are used only for their names and signal types;
        // RunModulesAsync resolves fresh ones in its own scope for each signal.
        using var scope = _scopeFactory.CreateScope();
        var modules = scope.ServiceProvider.GetServices<IDiscoveryModule>().ToList();

        _routingTable = new Dictionary<string, HashSet<string>>();
        foreach (var module in modules)
        {
            foreach (var signalType in module.ReactsTo)
            {
                // The HashSet keeps a module listed once per signal type even if ReactsTo repeats
                // it. Two modules sharing one Name collapse into one entry here, yet
                // RunModulesAsync runs every registered module whose name is in the set.
                if (!_routingTable.ContainsKey(signalType))
                {
                    _routingTable[signalType] = new HashSet<string>();
                }
                _routingTable[signalType].Add(module.Name);
            }
        }

        _logger.LogInformation(
            "Discovery Engine инициализирован: {ModuleCount} модулей, {RouteCount} маршрутов",
            modules.Count, _routingTable.Count);
    }

    /// <summary>
    /// Runs until the token is cancelled, at which point ReadAllAsync throws
    /// OperationCanceledException to the caller. Signals are read in emission order but handled on
    /// separate tasks, so their processing can finish in any order.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        await foreach (var signal in _signals.Reader.ReadAllAsync(cancellationToken))
        {
            // Не блокирует чтение канала: каждый сигнал обрабатывается конкурентно
            // (не более трёх одновременно). Записи одного прогона сериализуются
            // через PersistGate контекста.
            _ = ProcessSignalWithSemaphoreAsync(signal, cancellationToken);
        }
    }

    /// <summary>
    /// Increments the pending count before writing, so the count already covers the signal when a
    /// concurrent handler settles it. Example: a module returns two signals while handling the
    /// first; the count goes 1, 2, 3 here, then the first signal's settle brings it to 2, never to
    /// zero in between.
    /// </summary>
    public void Emit(Signal signal)
    {
        _pendingSignals.AddOrUpdate(signal.ContextId, 1, (_, count) => count + 1);
        if (!_signals.Writer.TryWrite(signal))
        {
            // Канал закрыт — сигнал потерян, счётчик следует откатить, иначе контекст
            // никогда не достигнет квиесценции и останется в вечном Running.
            _pendingSignals.AddOrUpdate(signal.ContextId, 0, (_, count) => count - 1);
            _logger.LogWarning(
                "Сигнал {SignalType} не поставлен в очередь — канал закрыт ({ContextId})",
                signal.Type, signal.ContextId);
            return;
        }

        _logger.LogDebug(
            "Сигнал {SignalType} для контекста {ContextId} добавлен в очередь",
            signal.Type, signal.ContextId);
    }

    /// <summary>
    /// Запускает discovery-прогон: создаёт контекст, сохраняет запись прогона,
    /// подгружает persisted трассы и эмитит EventLogUploaded.
    /// </summary>
    public async Task<DiscoveryContext> StartDiscoveryAsync(
        Guid businessProcessId,
        Guid? triggeredByUserId,
        DiscoveryTriggerSource triggerSource,
        Guid? mapId = null,
        CancellationToken ct = default)
    {
        // Throws before anything is created when the business process is absent or its
        // observability mode refuses this trigger, so a refused start leaves no context and no
        // row.
        await EnsureBusinessProcessCanRunAsync(businessProcessId, triggerSource, ct);
        // Eviction runs only when a run starts; an idle engine keeps its terminal contexts in
        // memory.
        EvictCompletedContexts();
        var context = new DiscoveryContext
        {
            BusinessProcessId = businessProcessId,
            MapId = mapId,
            TriggeredByUserId = triggeredByUserId,
            TriggerSource = triggerSource
        };
        // Registered before the row is written; PersistPipelineRunStartAsync removes it again if
        // the insert fails.
        _contexts[context.Id] = context;
        // Writes the row and broadcasts the start; the first signal is emitted only after traces
        // are loaded.
        await PersistPipelineRunStartAsync(context, ct);

        // Трассы подтягиваются из persisted событий активностей BusinessProcess:
        // каждое событие несёт своё имя активности.
        IReadOnlyList<EventTrace> preparedTraces;
        try
        {
            preparedTraces = await LoadPersistedTracesAsync(businessProcessId, ct);
        }
        catch (Exception ex)
        {
            // The row already exists, so the run is closed as terminal before rethrowing.
            context.Status = ex is OperationCanceledException ? DiscoveryStatus.Cancelled : DiscoveryStatus.Failed;
            context.CompletedAt = DateTime.UtcNow;
            context.Error = ex.Message;
            // CancellationToken.None lets the terminal status be written even when ct itself
            // caused the failure. The context stays in memory with that status until eviction.
            await PersistPipelineRunCompletionAsync(context, CancellationToken.None);
            throw;
        }
        // With no traces the key stays unset instead of holding an empty list.
        if (preparedTraces.Count > 0)
            context.Set("mining.traces", preparedTraces);
        // Discovery читает активный материализованный OCEL BusinessProcess и не грузит
        // ВСЕ persisted OCEL в память.
        context.Set("ocel.reuseMaterialized", true);

        _logger.LogInformation(
            "StartDiscovery: BusinessProcessId={BusinessProcessId} ContextId={ContextId} MapId={MapId} TriggerSource={TriggerSource} SeededTraces={SeededTraces}",
            businessProcessId, context.Id, mapId, triggerSource, preparedTraces.Count);

        // EventLogUploaded starts the chain and sets this context's pending count to 1; the
        // modules routed to it decide every later signal.
        Emit(Signal.Create("EventLogUploaded", context.Id));

        // Returned while the pipeline is still running; callers follow progress through GetContext
        // or this same live object.
        return context;
    }

    /// <summary>
    /// Трассы из persisted событий активностей BusinessProcess — для пересчёта модели/карт
    /// по накопленным данным. Каждое событие несёт свою активность.
    /// </summary>
    private async Task<IReadOnlyList<EventTrace>> LoadPersistedTracesAsync(Guid businessProcessId, CancellationToken ct)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        // GetService rather than GetRequiredService: with no loader registered the run starts with
        // no seeded traces.
        var loader = scope.ServiceProvider.GetService<IBusinessProcessTraceLoader>();
        if (loader is null)
            return Array.Empty<EventTrace>();

        var loaded = await loader.LoadAsync(businessProcessId, ct);
        if (loaded.Truncated)
            _logger.LogWarning(
                "LoadPersistedTraces: BP {BusinessProcessId} — трассы усечены потолком {Limit} событий",
                businessProcessId, 5_000_000);

        return loaded.Traces;
    }

    /// <summary>
    /// Discovery-прогон, инициированный ingestion-джобой: метаданные джобы кладутся
    /// в контекст, затем эмитится OperatorExtractionCompleted.
    /// </summary>
    public async Task<DiscoveryContext> StartDiscoveryFromIngestionAsync(
        Guid ingestionJobId,
        Guid businessProcessId,
        Guid? triggeredByUserId,
        DiscoveryTriggerSource triggerSource,
        string? processName,
        CancellationToken ct = default)
    {
        // Checked first, so a refused trigger costs no job lookup.
        await EnsureBusinessProcessCanRunAsync(businessProcessId, triggerSource, ct);
        // Метаданные джобы — до EvictCompletedContexts и старта: провал чтения
        // не должен оставлять полупустой контекст в store.
        var metadata = await LoadIngestionJobMetadataAsync(ingestionJobId, ct);
        EvictCompletedContexts();
        var context = new DiscoveryContext
        {
            BusinessProcessId = businessProcessId,
            ProcessName = processName,
            // Тип источника берётся из метаданных джобы; без них — push-путь оператора.
            DataSourceType = metadata?.ToDataSourceType() ?? "push:operator",
            TriggeredByUserId = triggeredByUserId,
            TriggerSource = triggerSource
        };
        // Set on every run from ingestion, even when metadata is null because no DbContext is
        // registered.
        context.Set("ingestion.jobId", ingestionJobId.ToString());
        if (metadata is not null)
            context.Set("ingestion.jobMetadata", metadata);
        // Same registration and row write as StartDiscoveryAsync, but no traces are seeded and no
        // MapId is set.
        _contexts[context.Id] = context;
        await PersistPipelineRunStartAsync(context, ct);

        _logger.LogInformation(
            "StartDiscoveryFromIngestion: BusinessProcessId={BusinessProcessId} ContextId={ContextId} IngestionJobId={IngestionJobId} Source={Source} SourceSystemTag={SourceSystemTag} ProcessName={ProcessName} TriggerSource={TriggerSource}",
            businessProcessId, context.Id, ingestionJobId, metadata?.Source, metadata?.SourceSystemTag, processName, triggerSource);

        // A different first signal type than StartDiscoveryAsync's selects a different first set
        // of modules through the routing table.
        Emit(Signal.Create("OperatorExtractionCompleted", context.Id));

        return context;
    }

    /// <summary>
    /// Метаданные ingestion-джобы для выбора pipeline-таксономии. Если SourceSystemTag пуст,
    /// используется имя OperatorConnection (или "unknown") и пишется предупреждение.
    /// </summary>
    private async Task<IngestionJobMetadata?> LoadIngestionJobMetadataAsync(Guid ingestionJobId, CancellationToken ct)
    {
        // Guid.Empty is rejected before any scope is opened.
        if (ingestionJobId == Guid.Empty)
            throw new ArgumentException("ingestionJobId не может быть Guid.Empty", nameof(ingestionJobId));

        await using var scope = _scopeFactory.CreateAsyncScope();
        // Without a registered DbContext this returns null and the caller falls back to the
        // push:operator source type.
        var dbContext = scope.ServiceProvider.GetService<AiDbContext>();
        if (dbContext is null)
            return null;

        // AsNoTracking because the job is only read; Include loads OperatorConnection for the tag
        // fallback. An absent job throws, which aborts the start before any context exists.
        var job = await dbContext.IngestionJobs
                      .AsNoTracking()
                      .Include(j => j.OperatorConnection)
                      .FirstOrDefaultAsync(j => j.Id == ingestionJobId, ct)
                  ?? throw new InvalidOperationException(
                      $"IngestionJob {ingestionJobId} не существует");

        var tag = job.SourceSystemTag;
        // Example: a blank or whitespace tag with a connection named X becomes X; with no
        // connection or a blank name it becomes unknown.
        if (string.IsNullOrWhiteSpace(tag))
        {
            var fallback = job.OperatorConnection?.Name;
            tag = !string.IsNullOrWhiteSpace(fallback) ? fallback : "unknown";
            _logger.LogWarning(
                "LoadIngestionJobMetadata: пустой SourceSystemTag для job {JobId}, fallback на '{Fallback}'. Проверьте, что upstream (IngestionService.CreateJobAsync) проставляет тег.",
                ingestionJobId, tag);
        }

        // The record carries the resolved tag, never the blank one read from the job.
        return new IngestionJobMetadata(
            job.Id,
            tag,
            job.UploadedFileName,
            job.Source);
    }

    /// <summary>
    /// Backstop на входе старта Discovery: режим наблюдаемости BusinessProcess должен
    /// разрешать данный триггер, иначе прогон не запускается.
    /// </summary>
    private async Task EnsureBusinessProcessCanRunAsync(
        Guid businessProcessId,
        DiscoveryTriggerSource triggerSource,
        CancellationToken ct)
    {
        // Guid.Empty is rejected before the database is asked.
        if (businessProcessId == Guid.Empty)
            throw new ArgumentException("businessProcessId не может быть Guid.Empty", nameof(businessProcessId));

        await using var scope = _scopeFactory.CreateAsyncScope();
        // With no DbContext registered the check is skipped and every trigger is allowed.
        var dbContext = scope.ServiceProvider.GetService<AiDbContext>();
        if (dbContext is null)
            return;

        // Only Id and Observability are selected, so the full entity is not loaded; an absent
        // process throws.
        var businessProcess = await dbContext.BusinessProcesses
                                  .Where(bp => bp.Id == businessProcessId)
                                  .Select(bp => new { bp.Id, bp.Observability })
                                  .FirstOrDefaultAsync(ct)
                              ?? throw new InvalidOperationException(
                                  $"BusinessProcess {businessProcessId} не существует");

        // Only ManualUpload passes true to AllowsTrigger; every other trigger source passes false.
        var isManualUpload = triggerSource == DiscoveryTriggerSource.ManualUpload;
        if (!ObservabilityMode.AllowsTrigger(businessProcess.Observability, isManualUpload))
        {
            _logger.LogWarning(
                "StartDiscovery*: BusinessProcessId={BusinessProcessId} режим {Mode} запрещает триггер {TriggerSource} — отказано",
                businessProcessId, businessProcess.Observability, triggerSource);
            throw new InvalidOperationException(
                $"BusinessProcess {businessProcessId} в режиме {businessProcess.Observability} — триггер {triggerSource} не разрешён");
        }
    }

    /// <summary>
    /// Контекст прогона по ID. После запуска discovery возвращает текущий снимок.
    /// </summary>
    public DiscoveryContext? GetContext(Guid contextId)
    {
        // Returns the shared live object, not a copy, so its fields may change while the caller
        // reads them; null for an unknown or evicted Id.
        return _contexts.TryGetValue(contextId, out var context) ? context : null;
    }

    /// <summary>
    /// Таблица маршрутизации: тип сигнала -> модули, которые на него реагируют.
    /// </summary>
    public Dictionary<string, HashSet<string>> GetRoutingTable()
    {
        // Returns the same dictionary instance the engine routes by; a later Initialize replaces
        // the field, leaving earlier callers with the old table.
        return _routingTable;
    }

    /// <summary>
    /// Отпускает тяжёлый кэш трасс контекста, когда pipeline терминально завершён, —
    /// иначе батч трасс живёт всё окно ретенции. Число трасс сохраняется.
    /// </summary>
    private static void ReleaseTraces(DiscoveryContext context)
    {
        // Only the trace list is dropped; other cached keys stay on the context until eviction.
        var traces = context.Get<IReadOnlyList<EventTrace>>("mining.traces");
        if (traces is null) return;
        // Метка ДО сброса: downstream-фолбэки по отсутствию ключа
        // должны увидеть, что трассы были.
        context.Set("mining.traceCount", traces.Count);
        // Example: 1200 traces leave mining.traceCount at 1200 and no mining.traces key; a second
        // call finds no list and changes nothing.
        context.Remove("mining.traces");
    }

    /// <summary>
    /// Вытесняет из памяти терминальные контексты (Completed/Failed/Cancelled)
    /// старше ContextRetentionPeriod, чтобы словарь контекстов не рос бесконечно.
    /// </summary>
    private void EvictCompletedContexts()
    {
        // Example: with the two-hour period at 14:00, a context completed at 11:30 is removed, one
        // completed at 12:30 stays, and a Running one stays regardless of age.
        var cutoff = DateTime.UtcNow - ContextRetentionPeriod;
        // Enumerating a ConcurrentDictionary tolerates removal during the loop; entries added
        // concurrently may or may not be visited.
        foreach (var entry in _contexts)
        {
            var context = entry.Value;
            // CompletedAt must be set as well; a terminal context without it is never evicted.
            if ((context.Status is DiscoveryStatus.Completed or DiscoveryStatus.Failed or DiscoveryStatus.Cancelled)
                && context.CompletedAt.HasValue
                && context.CompletedAt.Value < cutoff)
            {
                _contexts.TryRemove(entry.Key, out _);
            }
        }
    }

    /// <summary>
    /// Ограничивает параллельность обработки сигналов семафором. Отмена по shutdown
    /// гасится молча, прочие ошибки логируются.
    /// </summary>
    private async Task ProcessSignalWithSemaphoreAsync(Signal signal, CancellationToken cancellationToken)
    {
        // The outer try covers the wait too: a cancelled wait ends quietly without holding a slot,
        // and the inner finally releases only a slot that was acquired.
        try
        {
            await _semaphore.WaitAsync(cancellationToken);
            try
            {
                await ProcessSignalAsync(signal, cancellationToken);
            }
            finally
            {
                _semaphore.Release();
            }
        }
        catch (OperationCanceledException)
        {
            // Shutdown — без лога, иначе каждое закрытие пишет ложную ошибку.
        }
        catch (Exception ex)
        {
            // Logged, not rethrown, because RunAsync discards this task and nothing would observe
            // the exception.
            _logger.LogError(ex, "Необработанная ошибка при обработке сигнала {SignalType} для {ContextId}",
                signal.Type, signal.ContextId);
        }
    }

    /// <summary>
    /// Ядро цепочки: принимает сигнал, диспатчит подходящих модулей, эмитит
    /// новые сигналы. Вызывается один раз на сигнал (event-driven).
    /// </summary>
    private async Task ProcessSignalAsync(Signal signal, CancellationToken cancellationToken)
    {
        try
        {
            // A late signal can arrive after its context was evicted; it is dropped here but still
            // settled in finally.
            if (!_contexts.TryGetValue(signal.ContextId, out var context))
            {
                _logger.LogWarning("Контекст {ContextId} не найден для сигнала {SignalType}",
                    signal.ContextId, signal.Type);
                return;
            }

            // Counted before the status check, so signals arriving after a failure or cancellation
            // still add to SignalCount.
            context.CountSignal();

            // Завершённый, отменённый или упавший pipeline не запускает новые модули,
            // но счётчик pending для его сигналов всё равно уменьшается в finally.
            if (context.Status is DiscoveryStatus.Completed or DiscoveryStatus.Failed or DiscoveryStatus.Cancelled)
                return;

            // Running is set only when some module listens; a signal without listeners just
            // records LastCompletedSignal.
            if (_routingTable.TryGetValue(signal.Type, out var moduleNames) && moduleNames.Count > 0)
            {
                context.Status = DiscoveryStatus.Running;
                await RunModulesAsync(signal, context, moduleNames, cancellationToken);
            }
            else
            {
                context.LastCompletedSignal = signal.Type;
            }
        }
        finally
        {
            // Runs on every path out of the try, including early returns and exceptions, so each
            // signal handled here decrements the pending count once.
            await OnSignalSettledAsync(signal.ContextId, cancellationToken);
        }
    }

    /// <summary>
    /// Runs the modules selected for one signal one after another, in the order the service
    /// provider returns them. The first failure marks the whole run Failed, persists it and skips
    /// this signal's remaining modules; signals already emitted by earlier modules are still
    /// settled but run nothing.
    /// </summary>
    private async Task RunModulesAsync(
        Signal signal,
        DiscoveryContext context,
        IReadOnlySet<string> moduleNames,
        CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var selected = scope.ServiceProvider.GetServices<IDiscoveryModule>()
            .Where(module => moduleNames.Contains(module.Name));

        foreach (var module in selected)
        {
            var startedAt = DateTime.UtcNow;
            // Written before the start notification so readers of ModuleResults see the module in
            // progress; a module reacting to several signals overwrites its own entry each time.
            context.ModuleResults[module.Name] = new DiscoveryModuleResult(
                module.Name,
                DiscoveryModuleStatus.Running,
                startedAt,
                null,
                null,
                null,
                null);
            try
            {
                _logger.LogInformation("Модуль {ModuleName} обрабатывает {SignalType} для {ContextId}",
                    module.Name, signal.Type, context.Id);

                if (_signalR is not null)
                    await _signalR.DiscoveryModuleStartedAsync(context.Id.ToString(), module.Name, cancellationToken);

                // The module's outputs land in the shared context; the returned list holds only
                // the signals to emit next.
                var newSignals = await module.ProcessAsync(signal, context, cancellationToken);
                context.LastCompletedSignal = signal.Type;
                // Emitted before this signal settles, so the pending count cannot reach zero while
                // follow-up work exists; those signals may start on other tasks before this entry
                // is marked Completed.
                foreach (var newSignal in newSignals)
                    Emit(newSignal);
                var completedAt = DateTime.UtcNow;
                // Read from the context after the module wrote its outputs; the same summary goes
                // into ModuleResults and to SignalR.
                var summary = ModuleSummaryExtractor.ExtractSummary(module.Name, context);
                context.ModuleResults[module.Name] = new DiscoveryModuleResult(
                    module.Name,
                    DiscoveryModuleStatus.Completed,
                    startedAt,
                    completedAt,
                    (long)(completedAt - startedAt).TotalMilliseconds,
                    null,
                    DiscoveryModuleResultsJson.SummaryElement(summary));

                if (_signalR is not null)
                    await _signalR.DiscoveryModuleCompletedAsync(context.Id.ToString(), module.Name, summary, cancellationToken);

                // Внутрипрогонный снимок ДО маячков Completed/Failed — так при досрочном
                // падении pipeline UI получает только фактически отработавшие модули.
                await PersistModuleResultsAndMilestonesAsync(context, cancellationToken);
            }
            catch (Exception ex)
            {
                // The catch also covers the SignalR calls, so an exception from either
                // notification marks this module and the run Failed just as a module error does.
                var failedAt = DateTime.UtcNow;
                context.ModuleResults[module.Name] = new DiscoveryModuleResult(
                    module.Name,
                    DiscoveryModuleStatus.Failed,
                    startedAt,
                    failedAt,
                    (long)(failedAt - startedAt).TotalMilliseconds,
                    ex.Message,
                    null);
                // Status, CompletedAt and Error are set before persisting, so the completion write
                // sees a Failed run and skips the result snapshots.
                context.Status = DiscoveryStatus.Failed;
                context.CompletedAt = failedAt;
                context.Error = $"{module.Name}: {ex.Message}";
                await PersistPipelineRunCompletionAsync(context, cancellationToken);
                if (_signalR is not null)
                    await _signalR.DiscoveryModuleFailedAsync(context.Id.ToString(), module.Name, ex.Message, cancellationToken);

                // Watchers learn of the failure here; the later quiescence of this context only
                // releases traces and sends no second notice.
                await NotifyWatchResolverAsync(context, "failed", context.Error, cancellationToken);

                _logger.LogError(ex, "Модуль {ModuleName} упал для контекста {ContextId}",
                    module.Name, context.Id);
                // Stops this signal's remaining modules; the run's signals still in the channel
                // find status Failed and return.
                break;
            }
        }
    }

    /// <summary>
    /// Контекст считается завершённым, когда канал не выдаст ему новых сигналов, а
    /// выданные сигналы обработаны. Это и есть завершение pipeline'а.
    /// </summary>
    private async Task OnSignalSettledAsync(Guid contextId, CancellationToken cancellationToken)
    {
        // The add value 0 covers a key already removed. Example: a count of 2 becomes 1 and
        // returns; a count of 1 becomes 0 and the run is settled.
        var remaining = _pendingSignals.AddOrUpdate(contextId, 0, (_, count) => count - 1);
        if (remaining > 0)
            return;

        // Removed at zero so settled contexts leave nothing in the counter map.
        _pendingSignals.TryRemove(contextId, out _);
        if (!_contexts.TryGetValue(contextId, out var context))
            return;

        // Pending covers a run whose signals all lacked a listening module. FinalizePipelineAsync
        // sets Completed, so a later return to zero from late signals takes the else branch.
        if (context.Status is DiscoveryStatus.Pending or DiscoveryStatus.Running)
            await FinalizePipelineAsync(context, cancellationToken);
        else
            // Quiescence accepted late signals (child fan-out after cancel/fail) —
            // release their caches too, or they outlive the retention window.
            ReleaseTraces(context);
    }

    /// <summary>
    /// Order matters: the status is set before the store save and the database write so both record
    /// Completed, and traces are released only after the completion write because
    /// PersistGraphSnapshot builds the layout model from mining.traces.
    /// </summary>
    private async Task FinalizePipelineAsync(DiscoveryContext context, CancellationToken cancellationToken)
    {
        context.Status = DiscoveryStatus.Completed;
        context.CompletedAt = DateTime.UtcNow;
        _contextStore.Save(context);
        await PersistPipelineRunCompletionAsync(context, cancellationToken);
        ReleaseTraces(context);

        if (_signalR is not null)
            await _signalR.DiscoveryPipelineCompletedAsync(
                context.Id.ToString(),
                new { contextId = context.Id, processName = context.ProcessName ?? "Процесс" },
                cancellationToken);

        // Alerts go out after the completed event and only when SignalR is available.
        await EmitProactiveAlertsAsync(context, cancellationToken);

        // Notified last; a failure here is only logged inside NotifyWatchResolverAsync.
        await NotifyWatchResolverAsync(context, "completed", null, cancellationToken);

        _logger.LogInformation(
            "Pipeline {ContextId} завершён (квиесценция, последний сигнал: {SignalType})",
            context.Id, context.LastCompletedSignal);
    }

    /// <summary>
    /// Opens its own scope and catches every exception, so neither the completion nor the failure
    /// path is interrupted by the watcher. GetRequiredService throws when WatchResolver is not
    /// registered, which also ends in the warning.
    /// </summary>
    private async Task NotifyWatchResolverAsync(DiscoveryContext context, string outcome, string? errorMessage, CancellationToken cancellationToken)
    {
        try
        {
            await using var watchScope = _scopeFactory.CreateAsyncScope();
            var watchResolver = watchScope.ServiceProvider.GetRequiredService<Watcher.WatchResolver>();
            await watchResolver.NotifyTaskCompletedAsync(
                "discovery",
                context.Id.ToString(),
                outcome,
                errorMessage,
                new Dictionary<string, object?> { { "contextId", context.Id.ToString() } },
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось уведомить WatchResolver о завершении discovery {ContextId}", context.Id);
        }
    }

    /// <summary>
    /// Проактивные алерты о значительных сдвигах в процессе (ИИ-осведомлённость).
    /// DriftReport сравнивает текущие данные с базовым периодом.
    /// </summary>
    private async Task EmitProactiveAlertsAsync(DiscoveryContext context, CancellationToken cancellationToken)
    {
        // Without SignalR no blocks are built at all.
        if (_signalR is null)
            return;

        var blocks = new List<AiBlock>();

        // Проверяем дрифт процесса
        var driftReport = context.Get<WelveLia.AI.Services.Discovery.Models.DriftReport>("drift.report");
        // Baseline reports never raise an alert.
        if (driftReport is not null && !driftReport.IsBaseline)
        {
            // Если есть значительный дрифт — генерируем инсайт
            if (driftReport.StructuralDriftScore > 0.3 || driftReport.PerformanceDriftScore > 0.3)
            {
                // Each score is compared strictly against 0.3. Example: structural 0.25 and
                // performance 0.42 give one block whose metric Current is 0.42; 0.3 and 0.3 give
                // none.
                blocks.Add(new InsightBlock
                {
                    Severity = "drift",
                    Title = "Обнаружен значительный дрифт процесса",
                    Description = $"Structural: {driftReport.StructuralDriftScore:F2}, Performance: {driftReport.PerformanceDriftScore:F2}",
                    Metric = new InsightMetric
                    {
                        Label = "Drift Score",
                        Current = Math.Max(driftReport.StructuralDriftScore, driftReport.PerformanceDriftScore),
                        Threshold = 0.3,
                        Trend = "up"
                    }
                });
            }
        }

        // Проверяем аномалии
        var anomalies = context.Get<IReadOnlyList<WelveLia.AI.Models.Graph.PigAnomaly>>("anomaly.results");
        // Only anomalies whose Severity is exactly High count; an absent list yields null and no
        // block.
        var criticalAnomalies = anomalies?.Where(anomaly => anomaly.Severity == "High").ToList();
        if (criticalAnomalies is { Count: > 0 })
        {
            // Example: five High anomalies give a title count of 5 but a description joined from
            // the first three.
            blocks.Add(new InsightBlock
            {
                Severity = "anomaly",
                Title = $"Обнаружено {criticalAnomalies.Count} критичных аномалий",
                Description = string.Join("; ",
                    criticalAnomalies.Take(3).Select(anomaly => anomaly.Description))
            });
        }

        // No message when neither check produced a block.
        if (blocks.Count == 0)
            return;

        // Both blocks travel in one message, tied to the run through SessionId and
        // DiscoveryContextId.
        var message = new AiStructuredMessage
        {
            MessageId = Guid.NewGuid().ToString(),
            SessionId = context.Id.ToString(),
            Surface = AiSurface.Alert,
            Priority = AiPriority.High,
            Blocks = blocks,
            Context = new AiMessageContext
            {
                DiscoveryContextId = context.Id.ToString()
            }
        };

        await _signalR.DiscoveryAiMessageAsync(
            context.Id.ToString(),
            message,
            cancellationToken);
    }

    /// <summary>
    /// Inserts the row with status Running and the context's fields; StartedAt, later used for
    /// DurationMs, is not set by this insert, and CreatedAt is sent only in the broadcast.
    /// </summary>
    private async Task PersistPipelineRunStartAsync(DiscoveryContext context, CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var dbContext = scope.ServiceProvider.GetService<AiDbContext>();
        // Without a DbContext the start is neither recorded nor broadcast, yet the run still
        // proceeds in memory.
        if (dbContext is null)
            return;

        try
        {
            dbContext.DiscoveryPipelineRuns.Add(new DiscoveryPipelineRun
            {
                Id = context.Id,
                BusinessProcessId = context.BusinessProcessId,
                TriggeredByUserId = context.TriggeredByUserId,
                TriggerSource = context.TriggerSource,
                Status = DiscoveryStatus.Running.ToString(),
                DataSourceType = context.DataSourceType,
                ProcessName = context.ProcessName
            });
            await dbContext.SaveChangesAsync(cancellationToken);
        }
        catch
        {
            // Без строки прогона в БД контекст не регистрируется — прогон не запускается.
            _contexts.TryRemove(context.Id, out _);
            // No signal has been emitted yet, so removing the context leaves no pending count
            // behind.
            throw;
        }

        // Старт прогона рассылается сразу после записи строки в БД — до маячков модулей.
        try
        {
            // Broadcast failures are only logged; a recorded run continues even if no client heard
            // of its start.
            var broadcaster = scope.ServiceProvider.GetService<IIntelligenceHubBroadcaster>();
            if (broadcaster is not null)
                await broadcaster.SendBusinessProcessRunStartedAsync(
                    context.BusinessProcessId,
                    new BusinessProcessRunStartedPayload(
                        context.Id,
                        context.BusinessProcessId,
                        context.TriggeredByUserId,
                        context.TriggerSource.ToString(),
                        context.CreatedAt),
                    cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Не удалось разослать старт прогона {ContextId}",
                context.Id);
        }
    }

    /// <summary>
    /// Снимок ModuleResults сохраняется после каждого модуля — иначе
    /// досрочное падение переводит контекст в Failed и снимок не покинет память.
    /// </summary>
    private async Task PersistModuleResultsAndMilestonesAsync(DiscoveryContext context, CancellationToken cancellationToken)
    {
        // Сериализуем записи прогона, чтобы параллельные правки
        // не перетирали друг друга между чтением и SaveChangesAsync.
        await context.PersistGate.WaitAsync(cancellationToken);
        // The gate is taken before the try, so the finally releases only a gate that was acquired;
        // a cancelled wait throws straight to the caller.
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var dbContext = scope.ServiceProvider.GetService<AiDbContext>();
            // Without a DbContext or a row the snapshot is skipped, and finally still releases the
            // gate.
            if (dbContext is null)
                return;

            var run = await dbContext.DiscoveryPipelineRuns.FindAsync(
                [context.Id],
                cancellationToken);
            if (run is null)
                return;

            // Milestones are derived from module results, status and CompletedAt;
            // ReachedMilestones filters out those already sent for this run.
            var reached = DiscoveryMilestones.Reached(
                context.ModuleResults.Values,
                context.Status.ToString(),
                context.CompletedAt);

            var newlyReached = reached
                .Where(item => !context.ReachedMilestones.Contains(item.Key))
                .ToList();
            // GraphReady is dropped when no DFG snapshot was written; since it is then not added
            // to ReachedMilestones, the next call tries it again.
            if (newlyReached.Any(item => item.Key == "GraphReady")
                && !PersistGraphSnapshot(scope.ServiceProvider, context, run))
                // Без сохранённого снимка графа маячок GraphReady не рассылается.
                newlyReached.RemoveAll(item => item.Key == "GraphReady");

            // The whole ModuleResults document is rewritten on each call, not appended to.
            run.ModuleResults = DiscoveryModuleResultsJson.ToDocument(context.ModuleResults.Values);
            run.SignalCount = context.SignalCount;
            // Milestones are recorded and broadcast only after this save succeeds; if it throws
            // they stay unrecorded and are computed again next time.
            await dbContext.SaveChangesAsync(cancellationToken);

            var broadcaster = scope.ServiceProvider.GetService<IIntelligenceHubBroadcaster>();

            foreach (var (milestoneKey, achievedAt) in newlyReached)
            {
                context.ReachedMilestones.Add(milestoneKey);
                if (broadcaster is not null)
                    await broadcaster.SendBusinessProcessRunMilestoneAsync(
                        context.BusinessProcessId,
                        new BusinessProcessRunMilestonePayload(
                            context.Id,
                            context.BusinessProcessId,
                            milestoneKey,
                            achievedAt),
                        cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Отмена по shutdown — не ошибка, пробрасывается наверх.
            throw;
        }
        catch (Exception ex)
        {
            // Other failures, including cancellation not caused by this token, are logged and
            // swallowed, so RunModulesAsync still treats the module as completed.
            _logger.LogWarning(
                ex,
                "Не удалось сохранить результаты модулей прогона {ContextId}",
                context.Id);
        }
        finally
        {
            context.PersistGate.Release();
        }
    }

    /// <summary>
    /// Сериализует обогащённый DFG и модель стабильной раскладки в запись прогона.
    /// Возвращает true, если DFG-снимок записан.
    /// </summary>
    private bool PersistGraphSnapshot(IServiceProvider services, DiscoveryContext context, DiscoveryPipelineRun run)
    {
        // Returns true only for the DFG; a failed or skipped layout model leaves the result
        // unchanged.
        var persisted = false;

        try
        {
            var dfgService = services.GetService<IDfgEnrichmentService>();
            // Needs both the service and a mining.dfg key; Enrich reads the context itself.
            if (dfgService is not null && context.Has("mining.dfg"))
            {
                run.EnrichedDfgJson = JsonSerializer.Serialize(dfgService.Enrich(context));
                persisted = true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось сериализовать DFG-снимок для прогона {ContextId}", context.Id);
        }

        try
        {
            var layoutService = services.GetService<IStableLayoutService>();
            // After ReleaseTraces the list is gone, so a call then writes no layout model and
            // leaves any earlier value on the row.
            var traces = context.Get<IReadOnlyList<EventTrace>>("mining.traces");
            if (layoutService is not null && traces is { Count: > 0 })
                run.StableLayoutModelJson = JsonSerializer.Serialize(layoutService.BuildModel(traces));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось сериализовать модель стабильной раскладки для прогона {ContextId}", context.Id);
        }

        return persisted;
    }

    private async Task PersistPipelineRunCompletionAsync(DiscoveryContext context, CancellationToken cancellationToken)
    {
        // Независимый скоуп: этот код выполняется в обработке сигнала (ошибка
        // модуля, терминальная квиесценция). Сериализуется через тот же PersistGate,
        // что PersistModuleResultsAndMilestonesAsync, — параллельные записи не должны
        // перетирать данные друг друга.
        await context.PersistGate.WaitAsync(cancellationToken);
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var dbContext = scope.ServiceProvider.GetService<AiDbContext>();
            if (dbContext is null)
                return;

            // A missing row ends the method with no write and no broadcast.
            var run = await dbContext.DiscoveryPipelineRuns.FindAsync([context.Id], cancellationToken);
            if (run is null)
                return;

            // Every run gets status, timing, error, module results and signal count; the block
            // below adds snapshots only for Completed.
            run.Status = context.Status.ToString();
            run.CompletedAt = context.CompletedAt;
            // Measured from the row's StartedAt, not from the context. Example: StartedAt 10:00:00
            // and CompletedAt 10:02:30 give 150000 ms; no CompletedAt gives null.
            run.DurationMs = context.CompletedAt.HasValue
                ? (long?)(context.CompletedAt.Value - run.StartedAt).TotalMilliseconds
                : null;
            run.Error = context.Error;
            run.ModuleResults = DiscoveryModuleResultsJson.ToDocument(context.ModuleResults.Values);
            run.SignalCount = context.SignalCount;

            // Снимки результатов сохраняются только для успешно завершённого прогона.
            if (context.Status == DiscoveryStatus.Completed)
            {
                // The map Id is read only after Has confirms the key, so an absent key leaves the
                // column untouched.
                if (context.Has("pig.processMapId"))
                    run.PigProcessMapId = context.GetValueOrDefault<Guid>("pig.processMapId");

                // Кэши обогащённого DFG и циклов сбрасываются, чтобы снимок графа
                // собрался по финальному состоянию контекста.
                context.Remove("mining.dfg.enriched");
                context.Remove("mining.dfg.cycles");
                // The return value is ignored here: a failed graph snapshot only leaves the DFG
                // column as it was, and the run still completes.
                PersistGraphSnapshot(scope.ServiceProvider, context, run);

                // Сводка метрик производительности прогона.
                try
                {
                    // Each snapshot has its own try, so one failing serializer leaves the others
                    // and the final save unaffected.
                    var perf = context.Get<PerformanceAnalysisResult>("mining.performanceAnalysis");
                    if (perf is not null)
                        run.PerformanceResultsJson = JsonSerializer.Serialize(perf);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Не удалось сериализовать метрики производительности для прогона {ContextId}", context.Id);
                }

                // Отчёт полноты данных и границы периода данных прогона.
                try
                {
                    var completeness = context.Get<CompletenessReport>("completeness.report");
                    if (completeness is not null)
                    {
                        // Нормальные кейсы не сохраняются — в снимок попадают только отклонения.
                        var unexpected = completeness with
                        {
                            Cases = completeness.Cases.Where(caseItem => caseItem.Kind != TraceCompletenessKind.Complete).ToList()
                        };
                        // Example: 100 cases of which 93 are Complete store a report holding the
                        // other 7, while the data span comes from the unfiltered report.
                        run.CompletenessReportJson = JsonSerializer.Serialize(unexpected);
                        run.DataSpanStartUtc = completeness.DataSpanStart;
                        run.DataSpanEndUtc = completeness.DataSpanEnd;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Не удалось сериализовать отчёт полноты для прогона {ContextId}", context.Id);
                }

                // Слой ценности: колонка остаётся NULL для прогонов без находок
                // и без доступной оценки эффективности потока.
                try
                {
                    var value = context.Get<ValueAnalysisResult>("value.analysis");
                    // Stored when there are findings or an available flow assessment; otherwise
                    // the column stays NULL.
                    if (value is not null && (value.Findings.Count > 0 || value.Flow is { Available: true }))
                        run.ValueResultsJson = JsonSerializer.Serialize(value);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Не удалось сериализовать слой ценности для прогона {ContextId}", context.Id);
                }

                // Скоринг риска кейсов.
                try
                {
                    var risk = context.Get<CaseRiskResult>("risk.cases");
                    // Stored only when at least one case was scored.
                    if (risk is { Cases: { Count: > 0 } })
                        run.CaseRiskJson = JsonSerializer.Serialize(risk);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Не удалось сериализовать риск кейсов для прогона {ContextId}", context.Id);
                }

                // Прогноз нагрузки по открытым кейсам.
                try
                {
                    var forecast = context.Get<ForwardForecastResult>("forecast.forward");
                    // Stored only when open cases exist.
                    if (forecast is { TotalOpenCases: > 0 })
                        run.ForwardForecastJson = JsonSerializer.Serialize(forecast);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Не удалось сериализовать прогноз нагрузки для прогона {ContextId}", context.Id);
                }

                // Оценка KPI прогона.
                try
                {
                    var kpi = context.Get<KpiEvaluationResult>("kpi.evaluation");
                    // Like risk and forecast, the KPI and backtest snapshots are stored only when
                    // they hold at least one entry.
                    if (kpi is { Outcomes.Count: > 0 })
                        run.KpiResultsJson = JsonSerializer.Serialize(kpi);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Не удалось сериализовать оценку KPI для прогона {ContextId}", context.Id);
                }

                // Бэктест предиктивных моделей; NULL — если моделей нет.
                try
                {
                    var report = context.Get<BacktestReport>("predictive.backtest");
                    if (report is { Models.Count: > 0 })
                        run.BacktestReportJson = JsonSerializer.Serialize(report);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Не удалось сериализовать бэктест предиктива для прогона {ContextId}", context.Id);
                }
            }

            // One save writes the completion fields and all snapshots together; if it fails none
            // of them reach the row.
            await dbContext.SaveChangesAsync(cancellationToken);

            // Финиш прогона рассылается отдельным событием.
            var broadcaster = scope.ServiceProvider.GetService<IIntelligenceHubBroadcaster>();
            // Sent only after the save succeeded, so a failed save is not announced as finished by
            // this call.
            if (broadcaster is not null)
                await broadcaster.SendBusinessProcessRunCompletedAsync(
                    context.BusinessProcessId,
                    new BusinessProcessRunCompletedPayload(
                        context.Id,
                        context.BusinessProcessId,
                        context.Status.ToString(),
                        context.CompletedAt,
                        run.DurationMs,
                        context.Error),
                    cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Отмена по shutdown — не ошибка
            // (симметрично с PersistModuleResultsAndMilestonesAsync).
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Не удалось сохранить pipeline run completion для {ContextId}",
                context.Id);
            // Финальный UPDATE упал: иначе прогон в БД остался бы в Running —
            // пробуем записать только терминальный статус отдельным коротким UPDATE.
            await TryPersistTerminalStatusAsync(context, cancellationToken);
        }
        finally
        {
            // Released after TryPersistTerminalStatusAsync, so the fallback update also runs
            // inside the gate.
            context.PersistGate.Release();
        }
    }

    /// <summary>Терминальный статус прогона без полной оболочки — fallback на провал финального коммита.</summary>
    private async Task TryPersistTerminalStatusAsync(DiscoveryContext context, CancellationToken cancellationToken)
    {
        // Every exception is caught and logged, because the caller is already inside its own catch
        // and nothing would handle a rethrow.
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var dbContext = scope.ServiceProvider.GetService<AiDbContext>();
            if (dbContext is null)
                return;

            // Captured once so the update and the broadcast report the same status and time.
            var status = context.Status.ToString();
            var completedAt = context.CompletedAt;

            // ExecuteUpdateAsync writes without loading the row and touches only Status,
            // CompletedAt and Error; DurationMs, module results and snapshots keep their earlier
            // values.
            var updated = await dbContext.DiscoveryPipelineRuns
                .Where(run => run.Id == context.Id)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(run => run.Status, status)
                    .SetProperty(run => run.CompletedAt, completedAt)
                    .SetProperty(run => run.Error, context.Error),
                    cancellationToken);

            // Broadcasts only when a row matched; the payload carries no duration because none was
            // written.
            if (updated > 0)
            {
                var broadcaster = scope.ServiceProvider.GetService<IIntelligenceHubBroadcaster>();
                if (broadcaster is not null)
                    await broadcaster.SendBusinessProcessRunCompletedAsync(
                        context.BusinessProcessId,
                        new BusinessProcessRunCompletedPayload(
                            context.Id,
                            context.BusinessProcessId,
                            status,
                            completedAt,
                            null,
                            context.Error),
                        cancellationToken);
            }
        }
        catch (Exception ex)
        {
            // Без успешного UPDATE прогон в БД остаётся в Running до перезапуска.
            _logger.LogError(
                ex,
                "Не удалось сохранить терминальный статус прогона {ContextId} — прогон останется Running до перезапуска",
                context.Id);
        }
    }
}

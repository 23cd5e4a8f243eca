/*
 * Serves the process-intelligence HTTP endpoints over a discovery pipeline run: its summary,
 * insights, directly-follows graph, insight proof, two-period metric comparison and graph-intent
 * compilation. Each action loads the run from the AI database without tracking (for proof, the
 * insight first and then its run), answers 404 if it is absent, and checks Reader access on the
 * run's business process before calling any other service. The heavy work is done by injected
 * services. The controller parses query strings, picks a branch, validates time windows and shapes
 * the response objects. A missing window bound defaults to the Unix epoch for a start and to the
 * current UTC time for an end.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Comparison;
using WelveLia.AI.Services.Comparison.Monitoring;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Graph;
using WelveLia.AI.Services.Intelligence;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Services.Intelligence.Scenario;
using WelveLia.AI.Services.Metrics;
using WelveLia.Infrastructure.Ai.Services;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.StableLayout;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Shared.Enums;
using WelveLia.ApiControllers.Intelligence.Dto;
using WelveLia.Infrastructure.Features;
using WelveLia.Common.Extensions;

namespace WelveLia.ApiControllers;

/// <summary>
/// REST-контроллер контекста Process Intelligence: сводка данных процесса для агента
/// и экраны объяснения. Явные <c>[ActionName(...)]</c> задают сегменты маршрута.
/// </summary>
[Route("api/v0/intelligence/[action]")]
[ApiController]
[Tags("Process Intelligence API")]
[RequireFeature("process_mining_module")]
[Authorize]
[ProLicensedResource]
[ActionAccessByPermission("ModuleProcessAnalyticsPrefixModuleActionsViewKey")]
[HandleBusinessProcessLicenseException]
public partial class ProcessIntelligenceApiController : ControllerBase
{
    private readonly IDiscoveryContextStore _discoveryContextStore;
    /// <summary>
    /// Queried directly for pipeline runs and insights. Every read here uses AsNoTracking, so
    /// nothing loaded is attached for saving.
    /// </summary>
    private readonly AiDbContext _aiDbContext;
    private readonly ExplainContextBuilder _explainContextBuilder;
    private readonly IChatClient _chatClient;
    private readonly ComparisonGraphService _comparisonGraphService;
    private readonly IBusinessProcessAccessGuard _accessGuard;
    private readonly IDfgEnrichmentService _dfgEnrichmentService;
    private readonly IDfgReplayService _dfgReplayService;
    private readonly IDfgWindowService _dfgWindowService;
    private readonly IDfgNarrationService _dfgNarrationService;
    private readonly IVariantNarrativeService _variantNarrativeService;
    private readonly ConformanceRunService _conformanceRunService;
    private readonly IOcelEventStore _ocelEventStore;
    private readonly IAutoBpmnFromLensService _autoBpmnService;
    private readonly IStableLayoutModelProvider _stableLayoutModelProvider;
    private readonly ILogger<ProcessIntelligenceApiController> _logger;
    private readonly IDfgCompareService _dfgCompareService;
    private readonly Mining.Abstractions.IWhatIfService _whatIfService;

    /// <summary>Предельная длина формулировки для компиляции намерения графа.</summary>
    private const int MaxGraphIntentUtteranceLength = 1000;

    /// <summary>Предельное число шагов плана сценария.</summary>
    private const int MaxScenarioPlanSteps = 20;

    /// <summary>
    /// Бюджет событий для запросных окон (custom from/to и complete-only) — синхронный путь запроса.
    /// </summary>
    private const int WindowedDfgMaxEvents = 5000000;

    /// What-if render budget — interactive preview transforms and replays one in-memory
    /// window synchronously, so the whole log cannot be pulled onto the request thread.
    private const int WhatIfMaxEvents = 5000000;

    /// <inheritdoc />
    public ProcessIntelligenceApiController(
        IDiscoveryContextStore discoveryContextStore,
        AiDbContext aiDbContext,
        ExplainContextBuilder explainContextBuilder,
        IChatClient chatClient,
        ComparisonGraphService comparisonGraphService,
        IBusinessProcessAccessGuard accessGuard,
        IDfgEnrichmentService dfgEnrichmentService,
        IDfgReplayService dfgReplayService,
        IDfgWindowService dfgWindowService,
        IDfgNarrationService dfgNarrationService,
        IVariantNarrativeService variantNarrativeService,
        ConformanceRunService conformanceRunService,
        IOcelEventStore ocelEventStore,
        IAutoBpmnFromLensService autoBpmnService,
        IStableLayoutModelProvider stableLayoutModelProvider,
        ILogger<ProcessIntelligenceApiController> logger,
        IDfgCompareService dfgCompareService,
        Mining.Abstractions.IWhatIfService whatIfService)
    {
        // Stores each injected dependency and makes no calls, so building the controller performs
        // no I/O.
        _discoveryContextStore = discoveryContextStore;
        _aiDbContext = aiDbContext;
        _explainContextBuilder = explainContextBuilder;
        _chatClient = chatClient;
        _comparisonGraphService = comparisonGraphService;
        _accessGuard = accessGuard;
        _dfgEnrichmentService = dfgEnrichmentService;
        _dfgReplayService = dfgReplayService;
        _dfgWindowService = dfgWindowService;
        _dfgNarrationService = dfgNarrationService;
        _variantNarrativeService = variantNarrativeService;
        _conformanceRunService = conformanceRunService;
        _ocelEventStore = ocelEventStore;
        _autoBpmnService = autoBpmnService;
        _stableLayoutModelProvider = stableLayoutModelProvider;
        _logger = logger;
        _dfgCompareService = dfgCompareService;
        _whatIfService = whatIfService;
    }

    /// <summary>
    /// Модель стабильной раскладки для графа вида; ошибка чтения артефакта не валит
    /// save/read — граф просто уходит без констрейнтов.
    /// </summary>
    private async Task<GlobalLayoutModel?> TryGetLayoutModelAsync(
        Guid businessProcessId, string objectType, CancellationToken cancellationToken)
    {
        // Any exception from the provider is logged as a warning and turned into null. Callers
        // such as GetDfg still answer with a graph, just without layout constraints.
        try
        {
            return await _stableLayoutModelProvider.GetAsync(
                businessProcessId, objectType, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Модель стабильной раскладки недоступна для BP {BusinessProcessId}, линза {ObjectType} — граф без констрейнтов",
                businessProcessId, objectType);
            return null;
        }
    }

    /// <summary>
    /// Сводка discovery-контекста.
    /// </summary>
    [HttpGet]
    [ActionName("summary")]
    public async Task<IActionResult> GetSummary(
        [FromQuery] Guid contextId,
        CancellationToken cancellationToken)
    {
        // The run is loaded first because its BusinessProcessId drives the access check. An
        // unknown id returns 404 before any permission check, while a known id without Reader
        // rights returns 403.
        var pipelineRun = await _aiDbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .FirstOrDefaultAsync(pipelineRun => pipelineRun.Id == contextId, cancellationToken);

        if (pipelineRun == null)
        {
            return NotFound();
        }

        var hasAccess = await _accessGuard.HasAccessAsync(
            User,
            pipelineRun.BusinessProcessId,
            AccessRole.Reader,
            cancellationToken);

        if (!hasAccess)
        {
            return Forbid();
        }

        // The summary comes from the discovery context store, not from the run row. It can still
        // be missing after the run was found and access was granted, which gives a second 404.
        var summary = await _discoveryContextStore.GetAsync(contextId, cancellationToken);

        if (summary == null)
        {
            return NotFound();
        }

        // A JsonException raised while building the projection is logged and answered with 409
        // Conflict and an error message, instead of surfacing as a server error.
        try
        {
            return Ok(ProjectSummaryResponse(summary));
        }
        catch (JsonException)
        {
            _logger.LogWarning(
                "Сводка discovery-контекста содержит невалидный JSON (контекст {ContextId})",
                contextId);

            return Conflict(
                new { error = "Сводка процесса содержит невалидный JSON" });
        }
    }

    /// <summary>
    /// Инсайты контекста. Те же гейты доступа, что и у сводки.
    /// </summary>
    [HttpGet]
    [ActionName("insights")]
    public async Task<IActionResult> GetInsights(
        [FromQuery] Guid contextId,
        CancellationToken cancellationToken)
    {
        // Same load-then-authorize sequence as GetSummary: 404 for an unknown run, 403 without
        // Reader access.
        var pipelineRun = await _aiDbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .FirstOrDefaultAsync(pipelineRun => pipelineRun.Id == contextId, cancellationToken);

        if (pipelineRun == null)
        {
            return NotFound();
        }

        var hasAccess = await _accessGuard.HasAccessAsync(
            User,
            pipelineRun.BusinessProcessId,
            AccessRole.Reader,
            cancellationToken);

        if (!hasAccess)
        {
            return Forbid();
        }

        var insights = await _discoveryContextStore
            .GetInsightsAsync(contextId, cancellationToken);

        if (insights == null)
        {
            return NotFound();
        }

        // The layout revision is fetched only after insights exist. It is awaited inline as an
        // argument and passed with the record to InsightsResponse.FromRecord.
        return Ok(
            InsightsResponse.FromRecord(
                insights,
                await _discoveryContextStore.GetLayoutRevisionAsync(contextId, cancellationToken)));
    }

    /// <summary>
    /// DFG контекста: готовый пайплайновый граф, граф окна или граф сценария.
    /// </summary>
    /// <remarks>
    /// Без <c>from</c>/<c>to</c> и фильтров — готовый пайплайновый граф; параметры окна
    /// запрашивают граф окна. <c>scenarioId</c> выбирает проекцию сценария.
    /// Граф строится по виду <c>"Case"</c>.
    /// </remarks>
    [HttpGet]
    [ActionName("dfg")]
    public async Task<IActionResult> GetDfg(
        [FromQuery] Guid contextId,
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        [FromQuery] bool completeOnly,
        [FromQuery] string? scenarioId,
        [FromQuery] string? incAct,
        [FromQuery] string? excAct,
        [FromQuery] string? incVar,
        [FromQuery] string? excVar,
        [FromQuery] string? incCase,
        [FromQuery] string? excCase,
        [FromQuery] string? attrFilters,
        [FromQuery] string? periodScope,
        [FromServices] IScenarioProjectionStore projectionStore,
        CancellationToken cancellationToken)
    {
        var pipelineRun = await _aiDbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .FirstOrDefaultAsync(pipelineRun => pipelineRun.Id == contextId, cancellationToken);

        if (pipelineRun == null)
        {
            return NotFound();
        }

        if (!await _accessGuard.HasAccessAsync(
                User, pipelineRun.BusinessProcessId, AccessRole.Reader, cancellationToken))
        {
            return Forbid();
        }

        // Each filter string is parsed on its own, and a null result means that filter is absent.
        // Any non-null set or attribute chain sets statusFilterActive. That flag later sends a
        // request lacking both window bounds to the full-span rebuild instead of the stored graph.
        var includeActivities = ParseActivitySet(incAct);
        var excludeActivities = ParseActivitySet(excAct);
        var includeVariants = ParseActivitySet(incVar);
        var excludeVariants = ParseActivitySet(excVar);
        var includeCases = ParseActivitySet(incCase);
        var excludeCases = ParseActivitySet(excCase);
        var attributeChain = ParseAttributeChain(attrFilters);
        var statusFilterActive =
            includeActivities is not null || excludeActivities is not null ||
            includeVariants is not null || excludeVariants is not null ||
            includeCases is not null || excludeCases is not null ||
            attributeChain is not null;
        // The period mode is derived from the bounds and periodScope, but it is passed on only in
        // the complete-only and explicit-window branches.
        var periodMode = ResolvePeriodMode(from, to, periodScope);

        // The layout model is read once, before branching, for the "Case" view and is shared by
        // every branch. A null model means the graph goes out without constraints.
        var layoutModel = await TryGetLayoutModelAsync(
            pipelineRun.BusinessProcessId, "Case", cancellationToken);

        // Branch order sets precedence: scenarioId, then completeOnly, then an explicit from/to
        // pair, then filters, and only then the stored pipeline graph. For example,
        // completeOnly=true together with a scenarioId still returns the scenario graph, ignoring
        // dates and filters.
        if (!string.IsNullOrEmpty(scenarioId))
        {
            // A non-null result from the projection lookup is an early response and is returned as
            // is. Otherwise traces holds the projected traces to build from.
            var resolution = TryResolveProjection(projectionStore, scenarioId, out var traces);
            if (resolution is not null)
            {
                return resolution;
            }

            // The scenario graph is built from those traces rather than from a time window, so
            // from, to and the filters take no part here.
            var snapshot = await _dfgWindowService.BuildEnrichedFromTracesAsync(
                pipelineRun.BusinessProcessId,
                scenarioId,
                traces,
                cancellationToken);

            return Ok(ProjectDfgResponse(snapshot, layoutModel));
        }

        IReadOnlySet<string>? completenessAllowList = null;

        // The set that ParseTruncatedCaseIds returns for the run's CompletenessReportJson becomes
        // the allow list. Missing bounds fall back to FullSpanWindow's start and end, and events
        // are capped at WindowedDfgMaxEvents.
        if (completeOnly)
        {
            completenessAllowList = ParseTruncatedCaseIds(
                pipelineRun.CompletenessReportJson);
            var completeSnapshot = await _dfgWindowService.BuildEnrichedAsync(
                pipelineRun.BusinessProcessId,
                from ?? FullSpanWindow.FromUtc,
                to ?? FullSpanWindow.ToUtc(),
                "Case",
                WindowedDfgMaxEvents,
                cancellationToken,
                completenessAllowList,
                includeActivities,
                excludeActivities,
                periodMode,
                attributeChain,
                includeVariants,
                excludeVariants,
                includeCases,
                excludeCases);

            // WithUserWindow receives the raw, possibly null from/to, not the FullSpanWindow
            // fallbacks used for building.
            return Ok(ProjectDfgResponse(WithUserWindow(completeSnapshot, from, to), layoutModel));
        }

        // Both bounds are required here. With only one bound, no completeOnly and no filters, the
        // request falls through to the stored graph and that single bound is not applied.
        if (from.HasValue && to.HasValue)
        {
            // Same build call as the complete-only branch, but with a null allow list and the
            // caller's exact bounds.
            var windowedSnapshot = await _dfgWindowService.BuildEnrichedAsync(
                pipelineRun.BusinessProcessId,
                from.Value,
                to.Value,
                "Case",
                WindowedDfgMaxEvents,
                cancellationToken,
                null,
                includeActivities,
                excludeActivities,
                periodMode,
                attributeChain,
                includeVariants,
                excludeVariants,
                includeCases,
                excludeCases);

            return Ok(ProjectDfgResponse(windowedSnapshot, layoutModel));
        }

        // Filters without a full window rebuild the graph over the whole span through
        // BuildFullSpanAsync.
        if (statusFilterActive)
        {
            var statusFiltered = await BuildFullSpanAsync(
                pipelineRun.BusinessProcessId,
                "Case",
                includeActivities,
                excludeActivities,
                cancellationToken,
                attributeChain,
                includeVariants,
                excludeVariants,
                includeCases,
                excludeCases);

            return Ok(ProjectDfgResponse(statusFiltered, layoutModel));
        }

        // Fallback path: the graph stored on the run is deserialized. A null column, or JSON that
        // deserializes to null, gives 404.
        var enrichedDfgJson = pipelineRun.EnrichedDfgJson;
        var enrichedDfg = enrichedDfgJson is not null
            ? JsonSerializer.Deserialize<DirectlyFollowsGraph>(enrichedDfgJson)
            : null;

        if (enrichedDfg is null)
        {
            return NotFound();
        }

        // Scope metadata comes from the run's recorded data span. Its timestamp is CompletedAt, or
        // StartedAt for a run without one.
        var scopeResponse = GraphScopeResponse.FromSnapshot(
            enrichedDfg,
            "Case",
            pipelineRun.DataSpanStartUtc,
            pipelineRun.DataSpanEndUtc,
            pipelineRun.CompletedAt ?? pipelineRun.StartedAt);

        return Ok(ProjectDfgResponse(enrichedDfg, layoutModel, scopeResponse));
    }

    /// <summary>
    /// Доказательства инсайта над окном, заданным датами <c>from</c>/<c>to</c>.
    /// Контекст инсайта (<c>PigInsight.DiscoveryContextId</c>) определяет проверку владения.
    /// </summary>
    /// <remarks>
    /// Без <c>from</c> окно начинается с эпохи Unix, без <c>to</c> — заканчивается текущим моментом.
    /// </remarks>
    [HttpGet]
    [ActionName("insights/proof")]
    public async Task<IActionResult> GetInsightProof(
        [FromQuery] Guid insightId,
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        [FromServices] IInsightProofService insightProofService,
        CancellationToken cancellationToken)
    {
        // Ownership is established through the insight's DiscoveryContextId. The insight is
        // loaded, then its run, then the run's business process is checked, and either missing
        // record yields 404.
        var insight = await _aiDbContext.PigInsights
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == insightId, cancellationToken);

        if (insight is null)
        {
            return NotFound();
        }

        var pipelineRun = await _aiDbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .FirstOrDefaultAsync(
                item => item.Id == insight.DiscoveryContextId, cancellationToken);

        if (pipelineRun is null)
        {
            return NotFound();
        }

        if (!await _accessGuard.HasAccessAsync(
                User, pipelineRun.BusinessProcessId, AccessRole.Reader, cancellationToken))
        {
            return Forbid();
        }

        // The check uses >=, so equal bounds are rejected too. A from in the future with no to,
        // for instance, gives 400, because the end defaults to now.
        var windowFrom = from ?? DateTime.UnixEpoch;
        var windowTo = to ?? DateTime.UtcNow;

        if (windowFrom >= windowTo)
        {
            return BadRequest(new { error =
                "Начало окна должно быть раньше конца" });
        }

        // The service receives the whole insight entity, the run's business process id and the
        // final window.
        var dossier = await insightProofService.BuildAsync(
            insight, pipelineRun.BusinessProcessId, windowFrom, windowTo, cancellationToken);

        return Ok(ProjectProofResponse(dossier));
    }

    /// <summary>
    /// Сравнение метрики между двумя периодами: «Было • Стало • дельта».
    /// Контроллер не сравнивает — он приводит ввод к контрактным единицам
    /// <see cref="IMetricComparisonService"/>.
    /// </summary>
    /// <remarks>
    /// Периоды задаются явными границами before*/after* или водоразделом <c>splitDate</c>.
    /// </remarks>
    [HttpGet]
    [ActionName("metrics/compare")]
    public async Task<IActionResult> GetMetricCompare(
        [FromQuery] Guid contextId,
        [FromQuery] string measure,
        [FromQuery] string? dimension,
        [FromQuery] DateTime? splitDate,
        [FromQuery] DateTime? beforeFrom,
        [FromQuery] DateTime? beforeTo,
        [FromQuery] DateTime? afterFrom,
        [FromQuery] DateTime? afterTo,
        [FromQuery] string? activity,
        [FromQuery] string? fromActivity,
        [FromQuery] string? toActivity,
        [FromServices] IMetricComparisonService comparisonService,
        CancellationToken cancellationToken)
    {
        // Measure and dimension are parsed before any database read, so a bad name costs no query.
        // Enum.TryParse here ignores case and also accepts numeric strings. Measure is required,
        // while a blank dimension keeps the Activity default.
        if (!Enum.TryParse<ProcessMeasure>(measure, ignoreCase: true, out var parsedMeasure))
        {
            return BadRequest(new { error =
                $"Неизвестная мера «{measure}»" });
        }

        var parsedDimension = ProcessDimension.Activity;

        if (!string.IsNullOrWhiteSpace(dimension)
            && !Enum.TryParse<ProcessDimension>(dimension, ignoreCase: true, out parsedDimension))
        {
            return BadRequest(new { error =
                $"Неизвестное измерение «{dimension}»" });
        }

        var pipelineRun = await _aiDbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == contextId, cancellationToken);

        if (pipelineRun is null)
        {
            return NotFound();
        }

        if (!await _accessGuard.HasAccessAsync(
                User, pipelineRun.BusinessProcessId, AccessRole.Reader, cancellationToken))
        {
            return Forbid();
        }

        // Окна: явные before*/after* приоритетнее водораздела splitDate.
        (DateTime From, DateTime To) beforeWindow, afterWindow;

        // Supplying any one of the four explicit bounds switches to explicit mode, and splitDate
        // is then ignored. Each missing bound defaults to the epoch for a start and now for an
        // end. For example, with only afterFrom given, before becomes epoch..now and after becomes
        // afterFrom..now.
        if (beforeFrom.HasValue || beforeTo.HasValue || afterFrom.HasValue || afterTo.HasValue)
        {
            beforeWindow = (beforeFrom ?? DateTime.UnixEpoch, beforeTo ?? DateTime.UtcNow);
            afterWindow = (afterFrom ?? DateTime.UnixEpoch, afterTo ?? DateTime.UtcNow);
        }
        else if (splitDate.HasValue)
        {
            // The split instant ends the before window and starts the after window. A split date
            // in the future leaves the after window with start after end, and the check below
            // rejects it.
            var anchor = splitDate.Value;
            beforeWindow = (DateTime.UnixEpoch, anchor);
            afterWindow = (anchor, DateTime.UtcNow);
        }
        else
        {
            return BadRequest(new { error =
                "Укажите splitDate (водораздел) или явные окна before*/after*" });
        }

        // The check runs after defaults are applied. Either window whose start is at or after its
        // end fails.
        if (beforeWindow.From >= beforeWindow.To || afterWindow.From >= afterWindow.To)
        {
            return BadRequest(new { error =
                "Начало периода должно быть раньше его конца" });
        }

        // Each activity filter is added only when its raw value yields at least one non-blank
        // entry.
        var filters = new List<MetricFilter>();
        AddMetricFilter(filters, MetricFilterField.Activity, activity);
        AddMetricFilter(filters, MetricFilterField.FromActivity, fromActivity);
        AddMetricFilter(filters, MetricFilterField.ToActivity, toActivity);

        try
        {
            // Both cohorts carry empty lists as their last argument, the view is fixed to "Case",
            // and the argument after it is passed as null.
            var result = await comparisonService.CompareAsync(
                pipelineRun.BusinessProcessId,
                parsedMeasure,
                parsedDimension,
                filters,
                new ComparisonCohort("До", beforeWindow.From, beforeWindow.To, []),
                new ComparisonCohort("После", afterWindow.From, afterWindow.To, []),
                "Case",
                null,
                cancellationToken);

            // Result rows map A to before and B to after. The relative delta is sent as null
            // whenever the row's BaselineZero flag is set.
            return Ok(new
            {
                measure = parsedMeasure.ToString(),
                dimension = parsedDimension.ToString(),
                before = new { from = beforeWindow.From, to = beforeWindow.To },
                after = new { from = afterWindow.From, to = afterWindow.To },
                engineBefore = result.ProvenanceA.Engine,
                engineAfter = result.ProvenanceB.Engine,
                rows = result.Rows.Select(row => new
                {
                    key = row.DimensionKey,
                    valueBefore = row.ValueA,
                    valueAfter = row.ValueB,
                    absoluteDelta = row.AbsoluteDelta,
                    relativeDeltaPercent = row.BaselineZero ? (double?)null : row.RelativeDeltaPercent,
                    sampleSizeBefore = row.SampleSizeA,
                    sampleSizeAfter = row.SampleSizeB,
                    statisticallyWeak = row.IsStatisticallyWeak,
                }),
            });
        }
        catch (ArgumentException exception)
        {
            // An ArgumentException from the comparison service becomes a 400 carrying its message.
            return BadRequest(new { error = exception.Message });
        }
    }

    /// <summary>
    /// Компиляция действия графа из человеческой формулировки. Контроллер не классифицирует:
    /// он проверяет доступ и ввод и возвращает результат компилятора.
    /// </summary>
    [HttpPost]
    [ActionName("graph-intent")]
    public async Task<IActionResult> CompileGraphIntent(
        [FromBody] GraphIntentRequest request,
        [FromServices] WelveLia.AI.Services.Intelligence.GraphCopilot.IGraphIntentCompiler compiler,
        [FromServices] IntelligenceRateLimiter rateLimiter,
        CancellationToken cancellationToken)
    {
        // Lookup and access come before any input validation, so a missing run answers 404 even
        // when the utterance is empty.
        var pipelineRun = await _aiDbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == request.ContextId, cancellationToken);

        if (pipelineRun is null)
        {
            return NotFound();
        }

        if (!await _accessGuard.HasAccessAsync(
                User, pipelineRun.BusinessProcessId, AccessRole.Reader, cancellationToken))
        {
            return Forbid();
        }

        // The utterance is trimmed before both checks. Whitespace-only input counts as empty, and
        // the length limit applies to the trimmed text: 1001 characters with spaces that trim down
        // to 998 pass.
        if (request.Utterance?.Trim() is not { Length: > 0 } utterance)
        {
            return BadRequest(new { error = "Формулировка пуста" });
        }

        if (utterance.Length > MaxGraphIntentUtteranceLength)
        {
            return BadRequest(new { error =
                $"Формулировка длиннее {MaxGraphIntentUtteranceLength} символов" });
        }

        // A null or empty TargetObjectType skips this check. Any other value must equal
        // FullSpanWindow.DataSensitivePivot exactly, with case compared ordinally.
        if (request.TargetObjectType is { Length: > 0 } target
            && !string.Equals(target, FullSpanWindow.DataSensitivePivot, StringComparison.Ordinal))
        {
            // Граф строится только для одной площадки; другая линза отклоняется.
            return BadRequest(new { error =
                $"Площадка графа — «{FullSpanWindow.DataSensitivePivot}», запрошена «{target}»" });
        }

        // The compiler call is a billable LLM round-trip, so the caller is throttled
        // before the compiler runs.
        var userId = User.GetUserId();

        // EndpointRateLimiter.IsBypassed skips the throttle entirely. Otherwise the check is keyed
        // by the caller's user id from User.GetUserId.
        if (!EndpointRateLimiter.IsBypassed)
        {
            rateLimiter.CheckGeminiBillingCircuit(userId);
        }

        // The field context forwards the request's object types, attribute columns (null becomes
        // an empty list) and data span. The request snapshot is passed to the compiler as given.
        var result = await compiler.CompileAsync(utterance, request.Snapshot, new WelveLia.AI.Services.Intelligence.GraphCopilot.GraphFieldContext { AvailableObjectTypes = request.AvailableObjectTypes, AvailableAttributeColumns = request.AvailableAttributeColumns ?? [], DataSpanStart = request.DataSpanStart, DataSpanEnd = request.DataSpanEnd }, cancellationToken);

        return Ok(GraphIntentContract.ProjectResponse(result));
    }

    /// <summary>
    /// Projects the stored context into the summary payload, with Status sent as its enum name and
    /// Error passed as stored.
    /// </summary>
    private static object ProjectSummaryResponse(DiscoveryContext context) => new
    {
        contextId = context.Id,
        businessProcessId = context.BusinessProcessId,
        processName = context.ProcessName,
        status = context.Status.ToString(),
        signalCount = context.SignalCount,
        createdAt = context.CreatedAt,
        completedAt = context.CompletedAt,
        error = context.Error
    };

    /// <summary>
    /// Splits a pipe-separated query value into trimmed, non-empty entries. For "A | B||" the
    /// filter gets A and B. For " | " every entry is dropped and nothing is added, the same as for
    /// null or whitespace input.
    /// </summary>
    private static void AddMetricFilter(
        List<MetricFilter> filters,
        MetricFilterField field,
        string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        var values = raw
            .Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        if (values.Length is not 0)
        {
            filters.Add(new MetricFilter(field, values));
        }
    }
}

/*
 * Turns a discovery run's mined process data into natural-language narration through an
 * IChatClient, along three paths that each first resolve the run's DiscoveryContext and check
 * Reader access to its business process. Headline prefill builds at most nine markers from root
 * causes, conformance deviations and cycles. It asks the model for one short headline per marker,
 * stores them keyed by snapshot and marker, and caches the stored list on the context under
 * "narration.headlines". Element explanation is one rate-limited model call on text built by
 * ExplainContextBuilder. Storytelling charges the cost budget, then streams model output as L3
 * segments through the hub broadcaster on a background task, including headlines only if prefill
 * cached them on the same context object.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Models.Intelligence;
using WelveLia.AI.Models.Narration;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Discovery;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Mining.Models;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using System.Security.Claims;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>
/// Реализация narration-конвейера.
/// <para>
/// Headlines (L1) — детерминированно извлекаются из enriched DFG/RCA/anomaly по
/// активным <see cref="MarkerCandidate"/>, для каждого маркера генерируются отдельным LLM-вызовом
/// (≤ 10 маркеров за раз, чтобы не разогнать стоимость).
/// </para>
/// <para>
/// Storytelling (L3) — стримит ответ LLM с ограничением
/// 1500 output-токенов через broadcaster, затем закрывает поток.
/// </para>
/// </summary>
public sealed class DfgNarrationService : IDfgNarrationService
{
    /// <summary>
    /// Applied after markers are gathered; BuildMarkers takes at most three of each of three kinds,
    /// so it yields nine at most, below this cap of ten.
    /// </summary>
    private const int MaxHeadlineMarkers = 10;
    /// <summary>
    /// Used twice: as the per-marker budget charge in PrefillHeadlinesAsync (e.g. 9 markers charge
    /// 1800 tokens) and as the MaxOutputTokens cap of each headline call.
    /// </summary>
    private const int EstimatedTokensPerHeadline = 200;
    /// <summary>
    /// Output cap for one explanation reply; ExplainCoreAsync consumes nothing from the cost budget
    /// and is limited by the rate limiter instead.
    /// </summary>
    private const int EstimatedTokensPerExplain = 500;
    private const int EstimatedTokensPerSegment = 300;

    private readonly IDiscoveryContextStore _discoveryContextStore;
    private readonly IDfgEnrichmentService _dfgEnrichmentService;
    private readonly ExplainContextBuilder _explainContextBuilder;
    private readonly IChatClient _chatClient;
    private readonly IIntelligenceHubBroadcaster _hubBroadcaster;
    private readonly INarrationCostBudget _costBudget;
    private readonly IntelligenceRateLimiter _rateLimiter;
    private readonly IAccessEvaluationService _accessEvaluationService;
    /// <summary>
    /// Its ApplicationStopping token is the only token that can cancel a background storytelling
    /// broadcast.
    /// </summary>
    private readonly IHostApplicationLifetime _applicationLifetime;
    /// <summary>
    /// Serves the headlines table, the pipeline-run fallback lookup and the raw SQL insert path.
    /// </summary>
    private readonly AiDbContext _aiDbContext;
    private readonly ILogger<DfgNarrationService> _logger;

    public DfgNarrationService(
        IDiscoveryContextStore discoveryContextStore,
        IDfgEnrichmentService dfgEnrichmentService,
        ExplainContextBuilder explainContextBuilder,
        IChatClient chatClient,
        IIntelligenceHubBroadcaster hubBroadcaster,
        INarrationCostBudget costBudget,
        IntelligenceRateLimiter rateLimiter,
        IAccessEvaluationService accessEvaluationService,
        IHostApplicationLifetime applicationLifetime,
        AiDbContext aiDbContext,
        ILogger<DfgNarrationService> logger)
    {
        _discoveryContextStore = discoveryContextStore;
        _dfgEnrichmentService = dfgEnrichmentService;
        _explainContextBuilder = explainContextBuilder;
        _chatClient = chatClient;
        _hubBroadcaster = hubBroadcaster;
        _costBudget = costBudget;
        _rateLimiter = rateLimiter;
        _accessEvaluationService = accessEvaluationService;
        _applicationLifetime = applicationLifetime;
        _aiDbContext = aiDbContext;
        _logger = logger;
    }

    /// <summary>
    /// Returns stored headlines for the snapshot when any exist, so model calls happen only on the
    /// first prefill per snapshot. Otherwise it generates, persists and rereads them. Returns an
    /// empty list on denied access, no markers or a refused budget.
    /// </summary>
    public async Task<IReadOnlyList<NarrationHeadline>> PrefillHeadlinesAsync(
        Guid contextId,
        ClaimsPrincipal user,
        CancellationToken ct)
    {
        var context = await EnsureContextAccessAsync(contextId, user, ct);
        if (context is null)
            return Array.Empty<NarrationHeadline>();

        var snapshotId = ResolveSnapshotId(context);

        var existing = await _aiDbContext.NarrationHeadlines
            .AsNoTracking()
            .Where(headline => headline.SnapshotId == snapshotId)
            .OrderBy(headline => headline.TimestampMs)
            .ToListAsync(ct);

        if (existing.Count > 0)
        {
            // Caching the rows on the context lets BroadcastStorytellingAsync use them without
            // another query.
            context.Set<IReadOnlyList<NarrationHeadline>>("narration.headlines", existing);
            return existing;
        }

        var markers = BuildMarkers(context);
        if (markers.Count == 0)
            return Array.Empty<NarrationHeadline>();

        // The whole batch is charged up front, e.g. 5 markers × 200 = 1000 tokens; if it is
        // refused, no model call is made and nothing is stored.
        var budget = markers.Count * EstimatedTokensPerHeadline;
        if (!await _costBudget.TryConsumeAsync(budget, ct))
        {
            return Array.Empty<NarrationHeadline>();
        }

        var generated = new List<NarrationHeadline>(markers.Count);
        // Markers are processed one at a time. GenerateHeadlineAsync absorbs its own failures, so
        // one bad call does not abort the batch; cancellation is checked before each marker.
        foreach (var marker in markers)
        {
            ct.ThrowIfCancellationRequested();
            var headlineText = await GenerateHeadlineAsync(context, marker, ct);
            generated.Add(new NarrationHeadline
            {
                SnapshotId = snapshotId,
                MarkerId = marker.MarkerId,
                TimestampMs = marker.TimestampMs,
                MarkerKind = marker.MarkerKind,
                Headline = headlineText,
                GeneratedAt = DateTime.UtcNow
            });
        }

        // Rows whose (SnapshotId, MarkerId) already exist are skipped rather than failing, so the
        // reread below returns whatever is stored, which can include rows written by a concurrent
        // prefill instead of these.
        await UpsertHeadlinesIgnoreConflictsAsync(generated, ct);

        var persisted = await _aiDbContext.NarrationHeadlines
            .AsNoTracking()
            .Where(headline => headline.SnapshotId == snapshotId)
            .OrderBy(headline => headline.TimestampMs)
            .ToListAsync(ct);

        context.Set<IReadOnlyList<NarrationHeadline>>("narration.headlines", persisted);
        return persisted;
    }

    /// <summary>
    /// Unscoped variant: a null graph makes ExplainCoreAsync build context by run id alone.
    /// </summary>
    public Task<ExplainElementResult> ExplainElementAsync(
        Guid contextId,
        string elementType,
        string elementId,
        ClaimsPrincipal user,
        CancellationToken ct)
    {
        return ExplainCoreAsync(contextId, graph: null, elementType, elementId, user, ct);
    }

    /// <summary>
    /// Scoped variant: a non-null graph must belong to this run, or the result reports a mismatch.
    /// </summary>
    public Task<ExplainElementResult> ExplainScopedElementAsync(
        Guid contextId,
        GraphSnapshot? graph,
        string elementType,
        string elementId,
        ClaimsPrincipal user,
        CancellationToken cancellationToken)
    {
        return ExplainCoreAsync(contextId, graph, elementType, elementId, user, cancellationToken);
    }

    /// <summary>
    /// Steps run in order: access check, rate limit, context building, one model call. Each failure
    /// before the model call returns a Russian message as the result text with an empty list
    /// instead of throwing.
    /// </summary>
    private async Task<ExplainElementResult> ExplainCoreAsync(
        Guid contextId,
        GraphSnapshot? graph,
        string elementType,
        string elementId,
        ClaimsPrincipal user,
        CancellationToken ct)
    {
        var context = await EnsureContextAccessAsync(contextId, user, ct);
        if (context is null)
        {
            return new ExplainElementResult("Контекст недоступен.", Array.Empty<string>());
        }

        // Rate limiting is keyed by the user's Id as a string and is applied only after access was
        // granted.
        var userId = new WelveLia.Services.Interfaces.Core.Identity.Users.UserDto(user).Id.ToString();
        if (!_rateLimiter.TryAcquire(userId))
        {
            return new ExplainElementResult(
                "Слишком много запросов. Подождите несколько секунд и попробуйте снова.",
                Array.Empty<string>());
        }

        string elementContext;
        try
        {
            if (graph is not null)
            {
                // Ties the graph to contextId, so the access check done for this run also covers
                // the graph being explained.
                if (graph.Analysis is null || graph.Analysis.RunId != contextId)
                    return new ExplainElementResult(
                        "Прогон и область графа не совпадают.", Array.Empty<string>());
                elementContext = await _explainContextBuilder.BuildScopedExplainContextAsync(
                    context.BusinessProcessId, graph, elementType, elementId, ct);
            }
            else
            {
                elementContext = await _explainContextBuilder.BuildExplainContextAsync(
                    elementType, elementId, contextId, ct);
            }
        }
        catch (ArgumentException ex)
        {
            return new ExplainElementResult(ex.Message, Array.Empty<string>());
        }

        // The system prompt fixes how DFG, quality and timing figures may be interpreted; the user
        // prompt is the built element context.
        var messages = BuildMessages(
            systemPrompt:
            "Объясни простыми словами фрагмент бизнес-процесса. Краткий ответ ≤ 60 слов. " +
            "Анализ опирается на вычисленные данные. Отделяй наблюдение, гипотезу и рекомендацию.\r\n" +
            "Числа получай через инструменты метрик; сохраняй единицу, активность, период и линзу.\r\n" +
            "По умолчанию используй область открытого графа. Изменяй период только по запросу пользователя.\r\n" +
            "Детализация скрывает элементы на экране, но не исключает события из расчёта.\r\n" +
            "DFG описывает непосредственное следование. Рёбра A→B и B→C не доказывают маршрут\r\n" +
            "A→B→C в одном кейсе: проверь варианты или трассы. Не выводи обязательность,\r\n" +
            "параллельность или причинность только из рёбер. Время между событиями включает\r\n" +
            "неизвестное соотношение ожидания и работы; не называй его трудозатратами.\r\n" +
            "Качество обнаруженной модели относится только к журналу указанного прогона.\r\n" +
            "Fitness не является долей кейсов без нарушений регламента. Precision с усечённой\r\n" +
            "выборкой не является оценкой всего журнала. Низкая precision модели не отменяет\r\n" +
            "фактические частоты DFG. Неструктурированный участок означает, что алгоритм\r\n" +
            "не восстановил порядок шагов, а не что реальный процесс не имеет порядка.\r\n" +
            "Нарушение регламента требует сравнения с утверждённым эталоном.\r\n" +
            "Если инструмент сообщает о неподдерживаемой области, не подменяй её общим журналом.\r\n" +
            "Для существенной гипотезы используй ProveInsight; неизвестный результат не подтверждает её.",
            userPrompt: elementContext);

        var response = await _chatClient.GetResponseAsync(
            messages,
            new ChatOptions { MaxOutputTokens = EstimatedTokensPerExplain },
            ct);

        // A null response text becomes an empty answer; the list in the result is empty on every
        // path of this method.
        var text = response.Text ?? string.Empty;
        return new ExplainElementResult(text, Array.Empty<string>());
    }

    /// <summary>
    /// Returns once the broadcast is scheduled, so success means started, not delivered;
    /// "not-found-or-denied" and "budget-exhausted" are the two refusal codes.
    /// </summary>
    public async Task<NarrationStartResult> StartStorytellingStreamAsync(
        Guid contextId,
        DateTime fromUtc,
        DateTime toUtc,
        ClaimsPrincipal user,
        CancellationToken ct)
    {
        var context = await EnsureContextAccessAsync(contextId, user, ct);
        if (context is null)
        {
            return new NarrationStartResult(false, "not-found-or-denied");
        }

        // Flat charge of 1500 tokens, equal to the stream's MaxOutputTokens, taken before any
        // model work starts.
        if (!await _costBudget.TryConsumeAsync(1500, ct))
        {
            return new NarrationStartResult(false, "budget-exhausted");
        }

        // The request token ct is not passed on, so the broadcast keeps running after this method
        // returns; only application shutdown cancels it.
        var shutdownToken = _applicationLifetime.ApplicationStopping;
        // Nothing awaits this task, so every exception is caught and logged inside it.
        _ = Task.Run(async () =>
        {
            try
            {
                await BroadcastStorytellingAsync(contextId, context, fromUtc, toUtc, shutdownToken);
            }
            catch (OperationCanceledException) when (shutdownToken.IsCancellationRequested)
            {
                _logger.LogInformation("Storytelling broadcast cancelled (app shutdown) for context {ContextId}", contextId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Storytelling broadcast failed for context {ContextId}", contextId);
            }
        }, shutdownToken);

        return new NarrationStartResult(true, null);
    }

    /// <summary>
    /// Enriches the DFG, builds a short prompt, and forwards each non-blank streamed chunk as an L3
    /// segment; the end message is sent only if the stream finishes without an exception.
    /// </summary>
    private async Task BroadcastStorytellingAsync(
        Guid contextId,
        DiscoveryContext context,
        DateTime fromUtc,
        DateTime toUtc,
        CancellationToken ct)
    {
        var enriched = _dfgEnrichmentService.Enrich(context);
        // Headlines are present only if PrefillHeadlinesAsync cached them on this same context
        // object; otherwise the prompt states that none exist.
        var headlines = context.Get<IReadOnlyList<NarrationHeadline>>("narration.headlines")
            ?? Array.Empty<NarrationHeadline>();

        var contextText = BuildStorytellingContext(enriched, headlines, fromUtc, toUtc);

        var messages = BuildMessages(
            systemPrompt: "Ты ведущий narration для replay бизнес-процесса. "
                        + "Расскажи историю про движение токенов в окне времени. "
                        + "Короткие сегменты ≤ 15 слов.",
            userPrompt: contextText);

        var stream = _chatClient.GetStreamingResponseAsync(
            messages,
            new ChatOptions { MaxOutputTokens = 1500 },
            ct);

        await foreach (var update in stream)
        {
            ct.ThrowIfCancellationRequested();
            var text = update.Text;
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            await _hubBroadcaster.SendNarrationSegmentAsync(
                contextId,
                new NarrationSegmentPayload(text, null, "L3"),
                ct);
        }

        // CancellationToken.None lets the closing message go out even if ct is cancelled right
        // after the last chunk.
        await _hubBroadcaster.SendNarrationEndAsync(contextId, CancellationToken.None);
    }

    /// <summary>
    /// Returns null both when the run is unknown and when access is denied, so callers cannot tell
    /// the two apart. A run loaded from the database yields a context holding only Id and
    /// BusinessProcessId, with none of the store's cached data.
    /// </summary>
    private async Task<DiscoveryContext?> EnsureContextAccessAsync(
        Guid contextId,
        ClaimsPrincipal user,
        CancellationToken ct)
    {
        var context = _discoveryContextStore.Get(contextId);
        if (context is null)
        {
            // Контекста нет в хранилище — поднимаем прогон из БД.
            var run = await _aiDbContext.DiscoveryPipelineRuns
                .AsNoTracking()
                .FirstOrDefaultAsync(item => item.Id == contextId, ct);
            if (run is null)
                return null;

            context = new DiscoveryContext
            {
                Id = run.Id,
                BusinessProcessId = run.BusinessProcessId
            };
        }

        // Reader on the business process is the permission every public path requires.
        var userDto = new UserDto(user);
        var granted = await _accessEvaluationService.IsResourceAccessible(
            userDto,
            AccessRuleResourceType.BusinessProcess,
            AccessRole.Reader,
            context.BusinessProcessId.ToString(),
            ct);

        return granted ? context : null;
    }

    /// <summary>
    /// Enrich's return value is discarded; markers come only from context entries read afterwards,
    /// where a missing key counts as an empty list. Order is root causes, then anomalies, then
    /// cycles, at most three each.
    /// </summary>
    private List<MarkerCandidate> BuildMarkers(DiscoveryContext context)
    {
        _ = _dfgEnrichmentService.Enrich(context);
        var cycles = context.Get<IReadOnlyList<Cycle>>("mining.dfg.cycles")
            ?? Array.Empty<Cycle>();
        var rootCauses = context.Get<IReadOnlyList<Models.Discovery.RootCause>>("rca.rootCauses")
            ?? Array.Empty<Models.Discovery.RootCause>();
        var anomalies = context.Get<IReadOnlyList<ConformanceDeviation>>("conformance.deviations")
            ?? Array.Empty<ConformanceDeviation>();

        var candidates = new List<MarkerCandidate>();

        // Top three by Confidence. A null RelatedActivity becomes "unknown", so two causes with
        // the same category and activity get the same MarkerId and only one of them survives the
        // (SnapshotId, MarkerId) insert.
        foreach (var rootCause in rootCauses
            .OrderByDescending(rootCause => rootCause.Confidence)
            .Take(3))
        {
            candidates.Add(new MarkerCandidate(
                MarkerId: $"rca-cluster:{rootCause.Category}:{rootCause.RelatedActivity ?? "unknown"}",
                MarkerKind: "rca-cluster",
                TimestampMs: 0,
                Description: $"{rootCause.Title}: {rootCause.Description}"));
        }

        // Deviations with an empty ExpectedActivity are dropped, and the rest are grouped by that
        // activity. The three largest groups become markers; for example, 12 deviations on
        // activity X give "anomaly:X" with a count of 12 in the description.
        foreach (var group in anomalies
            .Where(deviation => !string.IsNullOrEmpty(deviation.ExpectedActivity))
            .GroupBy(deviation => deviation.ExpectedActivity)
            .OrderByDescending(group => group.Count())
            .Take(3))
        {
            candidates.Add(new MarkerCandidate(
                MarkerId: $"anomaly:{group.Key}",
                MarkerKind: "anomaly",
                TimestampMs: 0,
                Description: $"Узел {group.Key} имеет {group.Count()} отклонений типа conformance."));
        }

        // Three cycles with the highest CaseCoveragePercent; coverage and average extra minutes
        // are printed to one decimal, so 23.456 shows as 23.5.
        foreach (var cycle in cycles
            .OrderByDescending(cycle => cycle.CaseCoveragePercent)
            .Take(3))
        {
            candidates.Add(new MarkerCandidate(
                MarkerId: $"cycle-start:{cycle.Id}",
                MarkerKind: "cycle-start",
                TimestampMs: 0,
                Description: $"Цикл [{string.Join(" → ", cycle.NodeIds)}] "
                           + $"покрывает {cycle.CaseCoveragePercent:F1}% кейсов, "
                           + $"удлинение +{cycle.AvgExtraDuration.TotalMinutes:F1} мин."));
        }

        return candidates.Take(MaxHeadlineMarkers).ToList();
    }

    /// <summary>
    /// Never throws: any exception, cancellation included, or an empty trimmed reply yields
    /// marker.Description as the headline.
    /// </summary>
    private async Task<string> GenerateHeadlineAsync(
        DiscoveryContext context,
        MarkerCandidate marker,
        CancellationToken ct)
    {
        var messages = BuildMessages(
            systemPrompt:
            $"Ты создаёшь короткие headlines для AI-narration «Живого графа» процесса \"{context.ProcessName ?? "Процесс"}\". " +
            "Ответ ≤ 15 слов, без markdown, без кавычек.",
            userPrompt: $"Тип маркера: {marker.MarkerKind}. Контекст: {marker.Description}");

        try
        {
            var response = await _chatClient.GetResponseAsync(
                messages,
                new ChatOptions { MaxOutputTokens = EstimatedTokensPerHeadline },
                ct);

            var text = response.Text?.Trim() ?? string.Empty;
            return string.IsNullOrEmpty(text) ? marker.Description : text;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Headline generation failed for marker {MarkerId}; fallback на description", marker.MarkerId);
            return marker.Description;
        }
    }

    /// <summary>
    /// The path is chosen by a provider name containing "PostgreSQL": one INSERT ... ON CONFLICT DO
    /// NOTHING per row there, otherwise a read of existing keys followed by AddRange of the missing
    /// rows.
    /// </summary>
    private async Task UpsertHeadlinesIgnoreConflictsAsync(
        IReadOnlyList<NarrationHeadline> headlines,
        CancellationToken ct)
    {
        if (headlines.Count == 0)
            return;

        // Postgres: INSERT ... ON CONFLICT DO NOTHING.
        // Для других провайдеров (например, InMemory в тестах) — Add только
        // тех записей, ключей которых ещё нет в базе.
        var provider = _aiDbContext.Database.ProviderName ?? string.Empty;
        if (provider.Contains("PostgreSQL", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var headline in headlines)
            {
                ct.ThrowIfCancellationRequested();
                // ExecuteSqlInterpolatedAsync turns each interpolated value into a SQL parameter;
                // conflicting rows are skipped without error.
                await _aiDbContext.Database.ExecuteSqlInterpolatedAsync($"""
INSERT INTO ai.dfg_narration_headlines
    ("SnapshotId", "MarkerId", "TimestampMs", "MarkerKind", "Headline", "GeneratedAt")
VALUES (
    {headline.SnapshotId},
    {headline.MarkerId},
    {headline.TimestampMs},
    {headline.MarkerKind},
    {headline.Headline},
    {headline.GeneratedAt}
)
ON CONFLICT ("SnapshotId", "MarkerId") DO NOTHING
""", ct);
            }
            return;
        }

        // Fetches only the key pairs of stored rows whose SnapshotId appears in the input.
        var existingKeys = await _aiDbContext.NarrationHeadlines
            .Where(headline => headlines.Select(input => input.SnapshotId).Contains(headline.SnapshotId))
            .Select(headline => new { headline.SnapshotId, headline.MarkerId })
            .ToListAsync(ct);

        var existingSet = existingKeys
            .Select(key => (key.SnapshotId, key.MarkerId))
            .ToHashSet();

        // Keeps input rows whose (SnapshotId, MarkerId) pair is not among the stored keys.
        var toInsert = headlines
            .Where(headline => !existingSet.Contains((headline.SnapshotId, headline.MarkerId)))
            .ToList();

        if (toInsert.Count > 0)
        {
            await _aiDbContext.NarrationHeadlines.AddRangeAsync(toInsert, ct);
            await _aiDbContext.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Produces exactly two messages, system first, then user.
    /// </summary>
    internal static List<ChatMessage> BuildMessages(string systemPrompt, string userPrompt)
    {
        return new List<ChatMessage>
        {
            new(ChatRole.System, systemPrompt),
            new(ChatRole.User, userPrompt)
        };
    }

    /// <summary>
    /// Reads "ocel.snapshotId" from the context; when that yields Guid.Empty, the run id is used,
    /// so headlines are then keyed per run.
    /// </summary>
    private static Guid ResolveSnapshotId(DiscoveryContext context)
    {
        var snapshotId = context.GetValueOrDefault<Guid>("ocel.snapshotId");
        return snapshotId == Guid.Empty ? context.Id : snapshotId;
    }

    /// <summary>
    /// Builds a prompt from the replay window to the minute, the five most frequent DFG nodes as
    /// "name (frequency)", and at most three headlines joined by semicolons.
    /// </summary>
    private static string BuildStorytellingContext(
        DirectlyFollowsGraph enriched,
        IReadOnlyList<NarrationHeadline> headlines,
        DateTime fromUtc,
        DateTime toUtc)
    {
        var topNodes = enriched.Nodes
            .OrderByDescending(node => node.Frequency)
            .Take(5)
            .Select(node => $"{node.ActivityName} ({node.Frequency})");

        var headlinesText = headlines.Count == 0
            ? "Headlines отсутствуют."
            : "Headlines: " + string.Join("; ", headlines.Take(3).Select(headline => headline.Headline));

        return $"Окно replay: {fromUtc:yyyy-MM-dd HH:mm} — {toUtc:yyyy-MM-dd HH:mm}. "
             + $"Топ-узлы по частоте: {string.Join(", ", topNodes)}. "
             + headlinesText;
    }

    /// <summary>
    /// Together with SnapshotId, MarkerId is the conflict key on insert; every marker BuildMarkers
    /// creates has TimestampMs set to 0.
    /// </summary>
    private sealed record MarkerCandidate(
        string MarkerId,
        string MarkerKind,
        long TimestampMs,
        string Description);
}

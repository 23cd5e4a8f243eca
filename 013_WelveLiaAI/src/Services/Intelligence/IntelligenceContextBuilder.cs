/*
 * Builds the context for one assistant request by reading project state, the process portfolio,
 * memory, map, graph and attachment data, and packing them into a single IntelligenceContext.
 * BuildAsync runs a fixed chain of steps: the page's businessProcessId feeds the project-state
 * queries, the process id resolved there selects the activity vocabulary, and that process's name
 * selects the memory slice. The project state, flagged with whether a map is attached, then
 * decides which skills are available. All database work goes through the one injected AiDbContext
 * and is awaited step by step, because EF Core does not allow concurrent operations on a single
 * context instance. Optional sources fall back to empty or null when they fail, but cancellation
 * is always passed on.
 */
using System.Text.Json;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models;
using WelveLia.AI.Models.AdaptiveEngine;
using WelveLia.AI.Models.CorporateMemoryLearning;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Models.Intelligence;
using WelveLia.AI.Models.Memory.HierarchicalMemory;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Models.Operator;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.AdaptiveEngine;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Graph;
using WelveLia.AI.Services.Intelligence.GraphCopilot;
using WelveLia.AI.Services.Intelligence.Skills;
using WelveLia.AI.Services.Memory;
using ProcessSnapshot = WelveLia.AI.Models.Intelligence.ProcessSnapshot;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>
/// Собирает IntelligenceContext из всех интеллектуальных сервисов.
/// </summary>
public sealed class IntelligenceContextBuilder(
    IProjectConfigService projectConfigService,
    AiDbContext aiDbContext,
    IAdaptiveEngine adaptiveEngine,
    IHierarchicalMemoryStore memoryStore,
    ISkillRegistry skillRegistry,
    IProcessMapService processMapService,
    IOcelEventStore ocelEventStore,
    ILogger<IntelligenceContextBuilder> logger) : IIntelligenceContextBuilder
{
    /// <summary>
    /// Drift above this value, not equal to it, puts a process into AttentionRequired in
    /// ComputeProcessStage; a drift of exactly 0.3 does not.
    /// </summary>
    internal const double DriftAttentionThreshold = 0.3;
    /// <summary>
    /// Caps the activity vocabulary after sorting, so only the 120 most frequent activities are
    /// kept.
    /// </summary>
    private const int MaxVocabularyActivities = 120;
    /// <summary>
    /// NormalizeChains keeps at most this many valid chains and at most MaxActivitiesPerChain
    /// non-blank activities in each.
    /// </summary>
    private const int MaxChains = 20;
    private const int MaxActivitiesPerChain = 100;

    public async Task<IntelligenceContext> BuildAsync(BuildContextRequest request, CancellationToken cancellationToken = default)
    {
        // The page process id is read before anything else because it takes priority over the
        // active discovery run when BuildProjectStateAsync resolves ActiveBusinessProcessId.
        var pageBusinessProcessId = ResolvePageBusinessProcessId(request.EntityContext);
        var projectState = await BuildProjectStateAsync(request.ActiveDiscoveryContextId, pageBusinessProcessId, cancellationToken);

        var adaptive = await BuildAdaptiveAsync(request.UserId, cancellationToken);
        var portfolio = await BuildPortfolioAsync(cancellationToken);
        // This uses the resolved ActiveBusinessProcessId, which may come from the discovery run,
        // rather than the raw page id. Its process name then selects the memory slice on the next
        // line.
        var (resolvedProcessName, activeProcessActivities) = await BuildActiveProcessVocabularyAsync(projectState.ActiveBusinessProcessId, cancellationToken);
        var memory = await BuildMemoryAsync(resolvedProcessName, cancellationToken);
        // GROUNDING: карты из тела запроса имеют приоритет над page-координатами —
        // если они переданы, карта из page-контекста не загружается.
        MapContextSummary? mapContext;
        // When Interaction is null, the lifted comparison null > 0 is false, so the page map is
        // loaded. A request with at least one map in its body skips the page map entirely.
        if (request.Interaction?.Maps.Count > 0)
        {
            mapContext = null;
        }
        else
        {
            mapContext = await BuildMapContextAsync(request.EntityContext, cancellationToken);
        }
        // A map counts as attached whether it came from the request body or from the page, so
        // skills that need a map see one in either case.
        if (mapContext is not null || request.Interaction?.Maps.Count > 0)
            projectState = projectState with { HasAttachedMap = true };
        // Skills must be resolved after HasAttachedMap is set, because the registry receives the
        // updated projectState.
        var availableSkills = await skillRegistry.GetAvailableSkillsAsync(projectState, cancellationToken);

        // Верифицируем attachmentIds через БД (владелец + статус), отбрасывая чужие/просроченные/удалённые.
        // Дропнутые ids НЕ уходят дальше — anti-spoofing на границе провайдера.
        var validatedAttachmentIds = await ValidateAttachmentIdsAsync(request.AttachmentIds, request.UserId, cancellationToken);
        // Если в текущем turn вложения не пришли в request, попытка поднять Pending-вложения, привязанные к sessionId — для multi-turn workflow.
        if (validatedAttachmentIds.Count == 0)
        {
            // This fallback also runs when ids were sent but every one of them was rejected, and
            // not only when none were sent.
            validatedAttachmentIds = await ResolveSessionPendingAttachmentsAsync(request.SessionId, request.UserId, cancellationToken);
        }

        var graphContext = ResolveGraphContext(request.EntityContext);

        // Model quality (conformance/precision/fitness) прогона, выбранного в снимке графа.
        DiscoveredModelQuality? discoveredModelQuality = null;
        // Model quality is read only when the graph snapshot names an analysis run and the page
        // gave a process id. The query also matches on BusinessProcessId, so a run that belongs to
        // another process yields a null run.
        if (graphContext.snapshot?.Analysis is { } analysisSelection && pageBusinessProcessId is { } processId)
        {
            var run = await aiDbContext.DiscoveryPipelineRuns
                .AsNoTracking()
                .FirstOrDefaultAsync(item => item.Id == analysisSelection.RunId && item.BusinessProcessId == processId, cancellationToken);
            discoveredModelQuality = ModelQualityReader.Read(run?.ModuleResults);
        }

        var result = new IntelligenceContext
        {
            UserId = request.UserId,
            PageId = request.PageId,
            EntityContext = request.EntityContext is not null ? new EntityContext(request.EntityContext) : null,
            GraphSnapshot = graphContext.snapshot,
            DiscoveredModelQuality = discoveredModelQuality,
            GraphFieldContext = graphContext.fieldContext,
            MapContext = mapContext,
            Interaction = request.Interaction,
            SelectedMapOverviews = request.SelectedMapOverviews,
            UserRole = request.UserRole,
            UiCulture = request.UiCulture,
            AdaptivePromptFragment = adaptive.AdaptedSystemPrompt,
            ProjectState = projectState,
            ProcessPortfolio = portfolio,
            GlobalStage = ComputeGlobalStage(projectState, portfolio),
            MemoryContext = memory,
            AvailableSkills = availableSkills,
            AttachmentIds = validatedAttachmentIds,
            SelectedChains = NormalizeChains(request.SelectedChains),
            ActiveProcessName = resolvedProcessName,
            ActiveProcessActivities = activeProcessActivities
        };

        logger.LogInformation(
            "IntelligenceContext built: stage={Stage}, portfolio={PortfolioCount}, skills={SkillCount}, hasMemory={HasMemory}",
            result.GlobalStage,
            portfolio.Count,
            availableSkills.Count,
            result.MemoryContext is not null);

        return result;
    }

    /// <summary>
    /// Словарь активностей процесса из EnrichedDfgJson последнего прогона дискавери (по StartedAt),
    /// отсортированный по Frequency DESC с ordinal tie-break; при отсутствии процесса или DFG — пустой.
    /// </summary>
    private async Task<(string? ProcessName, IReadOnlyList<string> ActivityVocabulary)> BuildActiveProcessVocabularyAsync(Guid? businessProcessId, CancellationToken cancellationToken)
    {
        // Without a resolved process there is no name and no vocabulary, and memory falls back to
        // organization-only data.
        if (businessProcessId is not { } id)
            return (null, Array.Empty<string>());

        // The name can be null if no process row matches the id; it is still returned alongside
        // whatever vocabulary is found.
        var processName = await aiDbContext.BusinessProcesses.AsNoTracking()
            .Where(process => process.Id == id)
            .Select(process => process.Name)
            .FirstOrDefaultAsync(cancellationToken);
        // Only runs that have an EnrichedDfgJson are considered, and the newest by StartedAt wins,
        // so a newer run without a DFG does not hide an older one that has it.
        var latestRun = await aiDbContext.DiscoveryPipelineRuns
            .Where(item => item.BusinessProcessId == id && item.EnrichedDfgJson != null)
            .OrderByDescending(item => item.StartedAt)
            .Select(item => new { item.EnrichedDfgJson })
            .FirstOrDefaultAsync(cancellationToken);
        if (latestRun?.EnrichedDfgJson is null)
            return (processName, Array.Empty<string>());

        try
        {
            using var document = JsonDocument.Parse(latestRun.EnrichedDfgJson);
            // A payload without a Nodes array gives an empty vocabulary while keeping the process
            // name.
            if (!document.RootElement.TryGetProperty("Nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array)
                return (processName, Array.Empty<string>());
            // Частота активности = МАКС по нодам с тем же именем: маркеры ▶/■ не входят в словарь.
            var counts = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var node in nodes.EnumerateArray())
            {
                if (!node.TryGetProperty("ActivityName", out var nameElement) || nameElement.ValueKind != JsonValueKind.String)
                    continue;
                var name = nameElement.GetString();
                if (string.IsNullOrWhiteSpace(name) || IsBoundaryMarker(name))
                    continue;
                // A missing or non-numeric Frequency counts as 0, so the activity still appears in
                // the vocabulary, ranked last among its peers.
                var frequency = node.TryGetProperty("Frequency", out var frequencyElement) && frequencyElement.ValueKind == JsonValueKind.Number
                    ? frequencyElement.GetInt64()
                    : 0;
                // Duplicate names keep their highest frequency. For nodes A(10), A(7), B(10) and
                // C(3) the counts become A=10, B=10, C=3.
                counts[name] = Math.Max(counts.GetValueOrDefault(name), frequency);
            }

            // Sorting by frequency and then by ordinal name gives a stable order: the counts A=10,
            // B=10, C=3 yield [A, B, C], with the A/B tie settled by name.
            var vocabulary = counts
                .OrderByDescending(pair => pair.Value)
                .ThenBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => pair.Key)
                .Take(MaxVocabularyActivities)
                .ToList();
            return (processName, vocabulary);
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like a missing DFG: the process name survives and the
            // vocabulary is empty.
            return (processName, Array.Empty<string>());
        }
    }

    private static Guid? ResolvePageBusinessProcessId(IReadOnlyDictionary<string, JsonElement>? entityContext)
    {
        // Only a string value is accepted; a number, an object or a missing key all give null.
        if (entityContext is null
            || !entityContext.TryGetValue("businessProcessId", out var element)
            || element.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        // A string that is not a valid Guid also yields null instead of throwing.
        return Guid.TryParse(element.GetString(), out var id) ? id : null;
    }

    /// <summary>
    /// Names starting with either boundary character are excluded from the vocabulary.
    /// </summary>
    private static bool IsBoundaryMarker(string activityName) =>
        activityName.StartsWith('▶') || activityName.StartsWith('■');

    /// <summary>
    /// Читает состояние проекта из БД последовательными запросами на одном <see cref="AiDbContext"/>.
    /// </summary>
    private async Task<SkillContext> BuildProjectStateAsync(Guid? activeDiscoveryContextId, Guid? pageBusinessProcessId, CancellationToken cancellationToken)
    {
        var hasLevels = await projectConfigService.HasLevelsAsync(cancellationToken);

        var hasPigProcessMaps = await aiDbContext.PigProcessMaps.AnyAsync(cancellationToken);

        var analysisSnapshotCount = await aiDbContext.AnalysisSnapshots.CountAsync(cancellationToken);

        // Only a connection that is both active and reports the health status "healthy" counts.
        var hasOperatorConnection = await aiDbContext.OperatorConnections.AnyAsync(connection => connection.HealthStatus == "healthy" && connection.IsActive, cancellationToken);

        // Если страница не привела явный businessProcessId — резолвим из прогона дискавери.
        var resolvedBusinessProcessId = pageBusinessProcessId
            ?? (activeDiscoveryContextId.HasValue
                ? await aiDbContext.DiscoveryPipelineRuns
                    .Where(run => run.Id == activeDiscoveryContextId.Value)
                    .Select(run => (Guid?)run.BusinessProcessId)
                    .FirstOrDefaultAsync(cancellationToken)
                : null);

        // The && short-circuits, so no query runs when there is no resolved process.
        var hasObjectDefinitions = resolvedBusinessProcessId.HasValue
            && await aiDbContext.ObjectTypeDefinitions
                .AnyAsync(definition => definition.BusinessProcessId == resolvedBusinessProcessId.Value, cancellationToken);

        // Источники текущего процесса: агрегируем SourceSystemTag ingestion-джобов (без фильтра по статусу).
        var ingestionTagStats = resolvedBusinessProcessId.HasValue
            ? await aiDbContext.IngestionJobs
                .Where(job => job.BusinessProcessId == resolvedBusinessProcessId.Value)
                .GroupBy(_ => 1)
                .Select(group => new
                {
                    TotalCount = group.Count(),
                    DistinctSources = group.Select(job => job.SourceSystemTag).Where(tag => tag != null).Distinct().Count()
                })
                .FirstOrDefaultAsync(cancellationToken)
            : null;
        var distinctSourceSystemCount = ingestionTagStats?.DistinctSources ?? 0;
        // Null tags are not counted. Tags A, A, B and null give 2 distinct sources, so this is
        // true; tags A, A and null give 1, so it is false.
        var hasMultipleSources = distinctSourceSystemCount > 1;

        // Наличие сопоставлений объектов проверяется только при ≥2 источниках.
        bool hasFederatedObjectMatches = false;
        // The OCEL store is asked only when a process is resolved and at least two sources exist;
        // otherwise the flag stays false.
        if (resolvedBusinessProcessId is { } businessProcessId && hasMultipleSources)
            hasFederatedObjectMatches = await TryHasCanonicalMatchesAsync(businessProcessId, cancellationToken);

        return new SkillContext
        {
            HasConfiguredLevels = hasLevels,
            HasEventLog = analysisSnapshotCount > 0,
            HasActiveDiscovery = activeDiscoveryContextId.HasValue,
            HasAnalysisResults = hasPigProcessMaps,
            HasMultipleRuns = analysisSnapshotCount > 1,
            HasOperatorConnection = hasOperatorConnection,
            HasObjectTypeDefinitions = hasObjectDefinitions,
            ActiveDiscoveryContextId = activeDiscoveryContextId,
            ActiveBusinessProcessId = resolvedBusinessProcessId,
            HasMultipleSources = hasMultipleSources,
            HasFederatedObjectMatches = hasFederatedObjectMatches,
            DistinctSourceSystemCount = distinctSourceSystemCount,
            IngestionJobCount = ingestionTagStats?.TotalCount ?? 0
        };
    }

    /// <summary>
    /// Проверяет через OCEL-стор наличие канонических сопоставлений объектов для процесса.
    /// При недоступности стора возвращает false.
    /// </summary>
    private async Task<bool> TryHasCanonicalMatchesAsync(Guid businessProcessId, CancellationToken cancellationToken)
    {
        try
        {
            return await ocelEventStore.HasCanonicalMatchesAsync(businessProcessId, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(exception, "OCEL-стор недоступен при построении контекста чата (BP {BusinessProcessId}); federation-флаг деградирован к false, ассистент продолжает работу", businessProcessId);
            return false;
        }
    }

    private async Task<IReadOnlyList<ProcessSnapshot>> BuildPortfolioAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The High-severity anomaly count is a correlated subquery per map, computed in the
            // same database query as the map list.
            var processMaps = await aiDbContext.PigProcessMaps
                .AsNoTracking()
                .Select(processMap => new
                {
                    processMap.Name,
                    processMap.Id,
                    HighAnomalyCount = aiDbContext.PigAnomalies.Count(anomaly => anomaly.ProcessMapId == processMap.Id && anomaly.Severity == "High")
                })
                .ToListAsync(cancellationToken);

            // Without maps the snapshot query is skipped and the result is empty, which makes
            // ComputeGlobalStage report DataConnection when levels are configured.
            if (processMaps.Count == 0)
                return [];

            // Snapshots are grouped by process name, and LatestDrift is the drift of the most
            // recently analyzed snapshot in each group.
            var snapshotLookup = await aiDbContext.AnalysisSnapshots
                .AsNoTracking()
                .GroupBy(snapshot => snapshot.ProcessName)
                .Select(group => new
                {
                    ProcessName = group.Key,
                    LastAnalyzedAt = group.Max(snapshot => snapshot.AnalyzedAt),
                    RunCount = group.Count(),
                    LatestDrift = group.OrderByDescending(snapshot => snapshot.AnalyzedAt)
                        .Select(snapshot => snapshot.DriftDistance)
                        .FirstOrDefault()
                })
                .ToListAsync(cancellationToken);

            // Maps are matched to snapshot groups by name, ignoring case.
            var snapshotMap = snapshotLookup.ToDictionary(
                snapshot => snapshot.ProcessName,
                snapshot => snapshot,
                StringComparer.OrdinalIgnoreCase);

            return processMaps.Select(processMap =>
            {
                snapshotMap.TryGetValue(processMap.Name, out var snapshot);
                var latestDrift = snapshot?.LatestDrift;

                return new ProcessSnapshot
                {
                    ProcessName = processMap.Name,
                    MapId = processMap.Id,
                    LastAnalyzedAt = snapshot?.LastAnalyzedAt,
                    AnalysisRunCount = snapshot?.RunCount ?? 0,
                    DriftScore = latestDrift is > 0 ? latestDrift : null,
                    CriticalAnomalyCount = processMap.HighAnomalyCount,
                    Stage = ComputeProcessStage(
                        snapshot?.RunCount ?? 0,
                        latestDrift ?? 0,
                        processMap.HighAnomalyCount)
                };
            }).ToList();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(exception, "Не удалось построить портфель процессов");
            return [];
        }
    }

    private async Task<AdaptiveEngineResult> BuildAdaptiveAsync(string userId, CancellationToken cancellationToken)
    {
        try
        {
            return await adaptiveEngine.AdaptAsync(userId, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "AdaptiveEngine недоступен для user={UserId}, используется дефолтный промпт", userId);
            // An empty fragment means the context carries no adaptive addition to the system
            // prompt.
            return new AdaptiveEngineResult { AdaptedSystemPrompt = string.Empty };
        }
    }

    private async Task<PipelineMemoryContext?> BuildMemoryAsync(string? activeProcessName, CancellationToken cancellationToken)
    {
        try
        {
            if (activeProcessName is not null)
            {
                // With an active process, all four memory layers are requested, with at most 5
                // insights and 5 actions.
                return await memoryStore.GetPipelineContextAsync(
                    activeProcessName,
                    new PipelineMemoryRequest
                    {
                        IncludeOrganization = true,
                        IncludeProcessKnowledge = true,
                        IncludeOperationalState = true,
                        IncludeActionLearning = true,
                        InsightLimit = 5,
                        ActionLimit = 5
                    },
                    cancellationToken);
            }

            // Without a process name only organization data is fetched, and it is returned only if
            // at least one of its fields is filled in.
            var orgOnly = await memoryStore.GetOrganizationAsync(cancellationToken);
            // Null industry, null size and a process count of 0 are treated as no memory at all,
            // so MemoryContext stays null.
            if (orgOnly.Industry is null && orgOnly.CompanySize is null && orgOnly.ProcessCount == 0)
                return null;

            return new PipelineMemoryContext { Organization = orgOnly };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "HierarchicalMemory недоступна");
            return null;
        }
    }

    /// <summary>
    /// Оставляет лишь attachmentIds, владельцем которых является текущий пользователь и которые остаются в активном статусе
    /// (Pending/Failed/Consumed). Чужие/несуществующие/просроченные/удалённые id отбрасываются — anti-spoofing, иначе злоумышленник
    /// мог бы подсмотреть чужое содержимое через inline-EXTRACT провайдера. Дропнутые ids не уходят в workflow, но логируются для observability.
    /// </summary>
    private async Task<IReadOnlyList<Guid>> ValidateAttachmentIdsAsync(
        IReadOnlyList<Guid>? incomingIds,
        string userId,
        CancellationToken cancellationToken)
    {
        // Both guards return an empty list, which makes BuildAsync try the session's pending
        // attachments next.
        if (incomingIds is null || incomingIds.Count == 0)
            return Array.Empty<Guid>();
        // A userId that is not a Guid, or is the empty Guid, can own no attachment, so every id is
        // rejected.
        if (!Guid.TryParse(userId, out var userGuid) || userGuid == Guid.Empty)
            return Array.Empty<Guid>();

        // Owner and status are checked in the same query; ids that do not exist simply do not come
        // back.
        var validated = await aiDbContext.ChatAttachments
            .Where(attachment => incomingIds.Contains(attachment.Id)
                && attachment.OwnerUserId == userGuid
                // Разрешаем статусы, в которых файл ещё может участвовать в turn:
                // Pending — только что загружен; Failed — retry; Consumed — клиент повторно отправил тот же chip.
                // Чужой owner проверяется выше.
                && (attachment.Status == ChatAttachmentStatus.Pending
                    || attachment.Status == ChatAttachmentStatus.Failed
                    || attachment.Status == ChatAttachmentStatus.Consumed))
            .Select(attachment => attachment.Id)
            .ToListAsync(cancellationToken);

        // Duplicate incoming ids are counted each time: [a, a] with a valid gives validated 1 and
        // dropped 1.
        var dropped = incomingIds.Count - validated.Count;
        if (dropped > 0)
        {
            logger.LogWarning(
                "ValidateAttachmentIds: дропнуто {Dropped}/{Total} attachmentIds (не принадлежат user {UserId} либо в неподходящем статусе)",
                dropped,
                incomingIds.Count,
                userGuid);
        }

        return validated;
    }

    /// <summary>
    /// Разбирает снимок графа из page-контекста и поля для GraphCopilot — доступные типы объектов
    /// и колонки атрибутов. При отсутствии или битом payload возвращает (null, null) — ассистент
    /// продолжает работать без графового слоя.
    /// </summary>
    private static (GraphSnapshot? snapshot, GraphFieldContext? fieldContext) ResolveGraphContext(
        IReadOnlyDictionary<string, JsonElement>? entityContext)
    {
        // Only a JSON object under graphSnapshot is parsed; any other shape disables the graph
        // layer.
        if (entityContext is null || !entityContext.TryGetValue("graphSnapshot", out var element) || element.ValueKind != JsonValueKind.Object)
            return (null, null);

        GraphSnapshot? snapshot;
        try
        {
            // The options ignore property-name case, so camelCase page payloads bind to the
            // model's properties.
            snapshot = element.Deserialize<GraphSnapshot>(GraphSnapshotJsonOptions);
        }
        catch (JsonException)
        {
            return (null, null);
        }

        if (snapshot is null)
            return (null, null);

        var availableObjectTypes = ReadStringArray(entityContext, "availableObjectTypes");
        var availableAttributeColumns = ReadStringArray(entityContext, "availableAttributeColumns");
        // The field context is built only when a snapshot exists, so it is never returned alone.
        // Missing arrays become empty lists.
        var fieldContext = new GraphFieldContext
        {
            AvailableObjectTypes = availableObjectTypes,
            AvailableAttributeColumns = availableAttributeColumns
        };

        return (snapshot, fieldContext);
    }

    private static readonly JsonSerializerOptions GraphSnapshotJsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static List<string> ReadStringArray(IReadOnlyDictionary<string, JsonElement> entityContext, string key)
    {
        var result = new List<string>();
        // Non-string items and blank strings are skipped; the remaining values are kept as they
        // are, without trimming.
        if (entityContext.TryGetValue(key, out var element) && element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String)
                    continue;
                var value = item.GetString();
                if (!string.IsNullOrWhiteSpace(value))
                    result.Add(value);
            }
        }

        return result;
    }

    // LLM-цепочки с границ чата: нормализация на входе builder-а — фильтр пустых, trim, лимиты
    // (MaxChains × MaxActivitiesPerChain) и отбраковка цепочек короче 2 активностей.
    private static IReadOnlyList<IReadOnlyList<string>> NormalizeChains(IReadOnlyList<IReadOnlyList<string>>? chains)
    {
        if (chains is null || chains.Count == 0)
            return Array.Empty<IReadOnlyList<string>>();

        var result = new List<IReadOnlyList<string>>();
        foreach (var chain in chains)
        {
            if (chain is null)
                continue;

            // Blank entries are removed before the limit is applied, so the cap of 100 counts only
            // real activities; each kept activity is trimmed.
            var trimmed = chain
                .Where(activity => !string.IsNullOrWhiteSpace(activity))
                .Select(activity => activity.Trim())
                .Take(MaxActivitiesPerChain)
                .ToList();
            // Length is checked after filtering: ["  A ", "", "B"] becomes [A, B] and is kept,
            // while ["A", " "] becomes [A] and is dropped.
            if (trimmed.Count < 2)
                continue;

            result.Add(trimmed);
            // Only kept chains count toward the limit, so skipped null or short chains do not use
            // up any of the 20 slots.
            if (result.Count >= MaxChains)
                break;
        }

        return result;
    }

    /// <summary>
    /// Подъём Pending-вложений текущей сессии, владелец — пользователь, оставшихся не consumed и не истекших.
    /// Закрывает multi-turn workflow «загружаю файл и пишу уточнения в соседних фразах», когда клиент не повторно вставляет
    /// ids второй раз.
    /// </summary>
    private async Task<IReadOnlyList<Guid>> ResolveSessionPendingAttachmentsAsync(
        Guid? sessionId,
        string userId,
        CancellationToken cancellationToken)
    {
        // Without a session there is nothing to link attachments to across turns.
        if (sessionId is null || sessionId == Guid.Empty)
            return Array.Empty<Guid>();
        if (!Guid.TryParse(userId, out var userGuid) || userGuid == Guid.Empty)
            return Array.Empty<Guid>();

        var now = DateTime.UtcNow;
        // Only Pending attachments of this session and owner that have not yet expired are picked
        // up, oldest first by CreatedAt.
        var pending = await aiDbContext.ChatAttachments
            .Where(attachment => attachment.SessionId == sessionId
                && attachment.OwnerUserId == userGuid
                && attachment.Status == ChatAttachmentStatus.Pending
                && attachment.ExpiresAt > now)
            .OrderBy(attachment => attachment.CreatedAt)
            .Select(attachment => attachment.Id)
            .ToListAsync(cancellationToken);

        if (pending.Count > 0)
        {
            logger.LogInformation(
                "Подняты {Count} Pending-вложений сессии {SessionId} (turn без новых attachmentIds) — #9.2",
                pending.Count,
                sessionId.Value);
        }
        return pending;
    }

    // Срез карты для grounding по mapId из page-контекста; при ошибке загрузки — null.
    private async Task<MapContextSummary?> BuildMapContextAsync(
        Dictionary<string, JsonElement>? entityContext,
        CancellationToken cancellationToken)
    {
        // The map comes only from a mapId in the page context; a missing or non-Guid mapId means
        // no grounding.
        if (entityContext is null)
            return null;

        var context = new EntityContext(entityContext);
        if (context.GetGuid("mapId") is not { } mapId)
            return null;

        try
        {
            var mapData = await processMapService.GetMapDataAsync(mapId, cancellationToken);
            // A map the service does not return gives null, so HasAttachedMap stays false unless
            // the request body carried maps.
            if (mapData is null)
                return null;

            var summary = MapContextSummary.BuildFrom(mapData);
            logger.LogInformation(
                "Map context grounded: mapId={MapId}, name={MapName}, elements={Elements}, dataElements={DataElements}",
                summary.MapId, summary.MapName, summary.TotalElements, summary.DataElements.Count);
            return summary;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Не удалось загрузить карту для grounding: mapId={MapId}", mapId);
            return null;
        }
    }

    internal static ProcessStage ComputeProcessStage(int analysisRunCount, double driftScore, int highAnomalyCount)
    {
        // Attention takes priority over analysis: one High anomaly makes a process
        // AttentionRequired even with zero runs and zero drift.
        if (driftScore > DriftAttentionThreshold || highAnomalyCount > 0)
            return ProcessStage.AttentionRequired;

        if (analysisRunCount > 0)
            return ProcessStage.Analyzed;

        return ProcessStage.MapOnly;
    }

    internal static JourneyStage ComputeGlobalStage(SkillContext projectState, IReadOnlyList<ProcessSnapshot> portfolio)
    {
        // The checks run in order, so missing levels give Onboarding even when the portfolio holds
        // processes that need attention.
        if (!projectState.HasConfiguredLevels)
            return JourneyStage.Onboarding;

        // An empty portfolio, including one emptied by a failed portfolio query, means
        // DataConnection.
        if (portfolio.Count == 0)
            return JourneyStage.DataConnection;

        // A single process in AttentionRequired is enough to switch the whole project to
        // AttentionNeeded.
        if (portfolio.Any(process => process.Stage == ProcessStage.AttentionRequired))
            return JourneyStage.AttentionNeeded;

        return JourneyStage.ActiveWork;
    }
}

/*
 * Three discovery modules each react to a named signal and share data through the
 * DiscoveryContext. PigWriteModule takes the mined directly-follows graph, its variants and entity
 * matches from the context. It replaces the stored process map's steps and variants in one save
 * and publishes the map id under pig.processMapId. PeopleInsightModule reads that id, builds a
 * people graph for the business process, and turns its handover, SoD and collaboration data into
 * findings filed against the map. PerformanceMiningModule analyzes the traces held in
 * mining.traces and stores the result under mining.performanceAnalysis.
 */
using Microsoft.Agents.AI.Workflows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.CorporateMemoryLearning;
using WelveLia.AI.Services.Intelligence;
using WelveLia.AI.Services.People;
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Генерация инсайтов из графа Residents+Teams (Story 15.3): реагирует на <c>DirectivesEvaluated</c>
/// и кладёт обнаружения в тот же Finding store, что и инсайты процесса, якорем <c>pig.processMapId</c>.
/// </summary>
public sealed class PeopleInsightModule : IDiscoveryModule
{
    private readonly ISocialNetworkService _socialNetworkService;
    private readonly IFindingLifecycleService _findingLifecycle;
    /// <summary>
    /// Supplies the InsightThresholds that control every minimum and cap used in BuildFindings.
    /// </summary>
    private readonly SocialNetworkOptions _options;
    private readonly ILogger<PeopleInsightModule> _logger;

    public PeopleInsightModule(
        ISocialNetworkService socialNetworkService,
        IFindingLifecycleService findingLifecycle,
        SocialNetworkOptions options,
        ILogger<PeopleInsightModule> logger)
    {
        _socialNetworkService = socialNetworkService;
        _findingLifecycle = findingLifecycle;
        _options = options;
        _logger = logger;
    }

    public string Name => "PeopleInsightGeneration";
    public string Purpose => "Находки графа взаимодействия: взаимный обмен задачами, SoD, совместная работа";
    public IReadOnlyList<string> ReactsTo => ["DirectivesEvaluated"];
    public IReadOnlyList<string> Produces => ["PeopleInsightsGenerated"];

    public async Task<IReadOnlyList<Signal>> ProcessAsync(Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        // Any exception is logged and swallowed, so the module still emits PeopleInsightsGenerated
        // and the discovery chain continues even when graph building or the upsert fails.
        try
        {
            // Yields Guid.Empty when the key is absent. PigWriteModule sets the key only after its
            // save succeeds, so without a stored map there is no anchor to file findings against,
            // and the module only emits its signal.
            var mapId = context.GetValueOrDefault<Guid>("pig.processMapId");
            if (mapId == Guid.Empty || context.BusinessProcessId == Guid.Empty)
            {
                return [Signal.Create("PeopleInsightsGenerated", context.Id)];
            }

            // The window runs from the Unix epoch to one day past now, which takes in all recorded
            // history, including timestamps slightly ahead of the clock. Unresolved performers are
            // excluded, and names are not anonymized, so finding titles can carry display names.
            var query = new PeopleGraphQuery(
                From: DateTime.UnixEpoch,
                To: DateTime.UtcNow.AddDays(1),
                SourceSystems: [],
                Level: GraphAggregationLevel.People,
                Metrics: [GraphMetric.Handover, GraphMetric.WorkingTogether, GraphMetric.Sod],
                IncludeUnresolved: false,
                Anonymize: false);

            var graph = await _socialNetworkService.BuildPeopleGraphAsync(context.BusinessProcessId, query, cancellationToken);
            var findings = BuildFindings(graph, _options.InsightThresholds);

            // The findings are tagged with source PeopleGraph and keyed to the map. The returned
            // counts are used only for logging.
            var result = await _findingLifecycle.UpsertAsync(
                mapId, context.Id, context.ProcessName, source: "PeopleGraph", findings, cancellationToken);
            _logger.LogInformation("People-инсайты для ProcessMap {MapId}: {Added} новых, {Updated} обновлено, {Resolved} разрешено",
                mapId, result.Added, result.Updated, result.Resolved);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка в PeopleInsightModule.ProcessAsync");
        }

        return [Signal.Create("PeopleInsightsGenerated", context.Id)];
    }

    /// <summary>Чистое преобразование графа в находки (для юнит-тестов без Discovery-контекста).</summary>
    internal static IReadOnlyList<FindingNarration> BuildFindings(PeopleGraphResult graph, PeopleInsightThresholds thresholds)
    {
        // Maps each node key to a display name. For duplicate keys the first node wins, and a null
        // DisplayName falls back to the key itself.
        var nameByKey = graph.Nodes
            .GroupBy(node => node.Key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().DisplayName ?? group.Key, StringComparer.Ordinal);

        // Unknown keys return the key unchanged, so a narration never shows a missing name.
        string Name(string key) => nameByKey.GetValueOrDefault(key, key);

        var findings = new List<FindingNarration>();
        // Each category is ranked and capped by its own threshold before being appended. The
        // result keeps the order handover, SoD, collaboration.
        findings.AddRange(ReciprocalHandoverFindings(graph.HandoverEdges, Name, thresholds));
        findings.AddRange(SodFindings(graph.SodViolations, Name, thresholds));
        findings.AddRange(CollaborationFindings(graph.CollaborationEdges, Name, thresholds));
        return findings;
    }

    /// <summary>Взаимный обмен задачами между парой резидентов выше порога — сильный сигнал работы в обход процесса.</summary>
    internal static IReadOnlyList<FindingNarration> ReciprocalHandoverFindings(
        IReadOnlyList<HandoverEdge> edges, Func<string, string> nameOf, PeopleInsightThresholds thresholds)
    {
        // Sums counts per directed pair, so several edges in one direction add up. For example,
        // A→B 3, A→B 2 and B→A 4 give (A,B)=5 and (B,A)=4.
        var totals = edges.GroupBy(edge => (edge.FromPerformerKey, edge.ToPerformerKey))
            .ToDictionary(group => group.Key, group => group.Sum(edge => edge.Count));

        var seenPairs = new HashSet<string>(StringComparer.Ordinal);
        var findings = new List<(string A, string B, int Ab, int Ba, int Combined)>();
        foreach (var edge in edges)
        {
            // A performer handing over to themselves is never reciprocal exchange.
            if (string.Equals(edge.FromPerformerKey, edge.ToPerformerKey, StringComparison.Ordinal))
            {
                continue;
            }

            var (keyA, keyB) = OrderedPair(edge.FromPerformerKey, edge.ToPerformerKey);
            if (!seenPairs.Add(keyA + "\u0001" + keyB))
            {
                continue;
            }

            var abCount = totals.GetValueOrDefault((keyA, keyB));
            var baCount = totals.GetValueOrDefault((keyB, keyA));
            // Each direction must reach the minimum on its own. With a minimum of 5, counts of 5
            // and 4 give no finding, even though their combined total of 9 is high; the combined
            // total is only used for ranking.
            if (abCount >= thresholds.MinReciprocalHandoverEach && baCount >= thresholds.MinReciprocalHandoverEach)
            {
                findings.Add((keyA, keyB, abCount, baCount, abCount + baCount));
            }
        }

        // The key and the anchor are built from the ordered pair, so they do not depend on which
        // edge direction came first in the list.
        return findings
            .OrderByDescending(pair => pair.Combined)
            .Take(thresholds.MaxHandoverFindings)
            .Select(pair => new FindingNarration(
                FindingKey: FindingKeys.Compute("ResourceInteraction", pair.A + "|" + pair.B),
                Category: "ResourceInteraction",
                Severity: "Info",
                Title: $"Интенсивный обмен задачами: {nameOf(pair.A)} ↔ {nameOf(pair.B)}",
                Description: $"Между {nameOf(pair.A)} и {nameOf(pair.B)} наблюдается высокая интенсивность обмена задачами " +
                             $"({pair.Ab} и {pair.Ba} передач), что может указывать на тесную связку или избыточное согласование.",
                Recommendations: InsightRecommendations.Serialize(["Проверить, не является ли такая интенсивность признаком дублирования функций или лишних итераций согласования."]),
                RelatedEntityId: PairAnchor(pair.A, pair.B)))
            .ToList();
    }

    /// <summary>Нарушения разделения полномочий (SoD): один резидент выполняет несовместимые действия.</summary>
    internal static IReadOnlyList<FindingNarration> SodFindings(
        IReadOnlyList<SodViolation> violations, Func<string, string> nameOf, PeopleInsightThresholds thresholds)
    {
        // Groups by performer plus an unordered activity pair, so (X,Y) and (Y,X) fall into one
        // group. Cases are counted distinctly: violations in cases c1, c1 and c2 give a count of
        // 2. No minimum applies here; only the top MaxSodFindings by case count are kept.
        var groups = violations
            .GroupBy(violation =>
            {
                var (keyA, keyB) = OrderedPair(violation.ActivityA, violation.ActivityB);
                return (violation.PerformerKey, Second: keyA, Third: keyB);
            })
            .Select(group => (group.Key, Count: group.Select(item => item.CaseId).Distinct(StringComparer.Ordinal).Count()))
            .OrderByDescending(entry => entry.Count)
            .Take(thresholds.MaxSodFindings);

        // SoD is the only category raised as Warning. Its anchor points to the single performer
        // node rather than a pair.
        return groups.Select(entry => new FindingNarration(
                FindingKey: FindingKeys.Compute("SegregationOfDuties", $"{entry.Key.PerformerKey}|{entry.Key.Second}|{entry.Key.Third}"),
                Category: "SegregationOfDuties",
                Severity: "Warning",
                Title: $"Разделение полномочий: {nameOf(entry.Key.PerformerKey)}",
                Description: $"{nameOf(entry.Key.PerformerKey)} выполнял несовместимые действия «{entry.Key.Second}» и «{entry.Key.Third}» " +
                             $"в {entry.Count} кейс(ах) — возможное нарушение разделения полномочий (SoD).",
                Recommendations: InsightRecommendations.Serialize(["Проверить допустимость совмещения этих обязанностей; при необходимости развести их между разными ролями."]),
                RelatedEntityId: NodeAnchor(entry.Key.PerformerKey)))
            .ToList();
    }

    /// <summary>Очень частое совместное участие двух резидентов (берётся из CollaborationEdge, Story 15.4).</summary>
    internal static IReadOnlyList<FindingNarration> CollaborationFindings(
        IReadOnlyList<CollaborationEdge> edges, Func<string, string> nameOf, PeopleInsightThresholds thresholds)
    {
        // Drops pairs below MinSharedCases and self-pairs, then keeps the MaxCollaborationFindings
        // edges with the most shared cases.
        return edges
            .Where(edge => edge.SharedCaseCount >= thresholds.MinSharedCases
                           && !string.Equals(edge.PerformerKeyA, edge.PerformerKeyB, StringComparison.Ordinal))
            .OrderByDescending(edge => edge.SharedCaseCount)
            .Take(thresholds.MaxCollaborationFindings)
            .Select(edge =>
            {
                // Ordering the keys makes the finding key, title order and anchor the same
                // whichever way round the edge stores its performers.
                var (keyA, keyB) = OrderedPair(edge.PerformerKeyA, edge.PerformerKeyB);
                return new FindingNarration(
                    FindingKey: FindingKeys.Compute("Collaboration", keyA + "|" + keyB),
                    Category: "Collaboration",
                    Severity: "Info",
                    Title: $"Тесная совместная работа: {nameOf(keyA)} ↔ {nameOf(keyB)}",
                    Description: $"{nameOf(keyA)} и {nameOf(keyB)} совместно участвовали в {edge.SharedCaseCount} кейсах.",
                    Recommendations: InsightRecommendations.Serialize(["Оценить, оправдано ли постоянное парное участие, или часть кейсов можно вести самостоятельно."]),
                    RelatedEntityId: PairAnchor(keyA, keyB));
            })
            .ToList();
    }

    /// <summary>
    /// Uses an ordinal comparison, and equal keys keep their order. OrderedPair("b", "a") returns
    /// ("a", "b").
    /// </summary>
    private static (string A, string B) OrderedPair(string left, string right)
        => string.CompareOrdinal(left, right) <= 0 ? (left, right) : (right, left);

    /// <summary>
    /// Orders the keys again, so callers may pass them in either order. For "b" and "a" the anchor
    /// is people:a|b.
    /// </summary>
    private static string PairAnchor(string keyA, string keyB)
    {
        var (a, b) = OrderedPair(keyA, keyB);
        return $"people:{a}|{b}";
    }

    /// <summary>
    /// A single-performer anchor in the same people: namespace as the pair anchors.
    /// </summary>
    private static string NodeAnchor(string key) => $"people:{key}";
}

/// <summary>Сбор ProcessPerformanceProfile из EventLog (Story 13.7).</summary>
public sealed class PerformanceMiningModule : IDiscoveryModule
{
    private readonly IPerformanceAnalysisService _performanceAnalysisService;

    public PerformanceMiningModule(IPerformanceAnalysisService performanceAnalysisService)
    {
        _performanceAnalysisService = performanceAnalysisService;
    }

    public string Name => "PerformanceMining";
    public string Purpose => "Анализ производительности: sojourn time, case duration, throughput";
    public IReadOnlyList<string> ReactsTo => ["MiningCompleted"];
    /// <summary>
    /// Emits no signals; the analysis reaches later modules only through the context entry written
    /// below.
    /// </summary>
    public IReadOnlyList<string> Produces => [];

    public Task<IReadOnlyList<Signal>> ProcessAsync(Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        // When traces are missing or empty, nothing is analyzed and any existing
        // mining.performanceAnalysis entry is left unchanged.
        var traces = context.Get<IReadOnlyList<EventTrace>>("mining.traces");
        if (traces is null || traces.Count == 0)
        {
            return Task.FromResult<IReadOnlyList<Signal>>([]);
        }

        // The analysis runs synchronously, and its result is wrapped in completed tasks to fit the
        // async interface.
        var result = _performanceAnalysisService.Analyze(traces);
        context.Set("mining.performanceAnalysis", result);
        return Task.FromResult<IReadOnlyList<Signal>>([]);
    }
}

/// <summary>Запись обнаруженного процесса в IntelligentBPM-граф (Story 11.9).</summary>
public sealed class PigWriteModule : IDiscoveryModule
{
    private readonly AiDbContext _dbContext;
    private readonly IAnalysisSnapshotService _snapshotService;
    private readonly ILogger<PigWriteModule> _logger;
    /// <summary>
    /// Only entity matches at or above this confidence link a step to a map node; weaker matches
    /// are ignored.
    /// </summary>
    private const double AutoLinkConfidence = 0.85;

    public PigWriteModule(AiDbContext dbContext, IAnalysisSnapshotService snapshotService, ILogger<PigWriteModule> logger)
    {
        _dbContext = dbContext;
        _snapshotService = snapshotService;
        _logger = logger;
    }

    public string Name => "PigWrite";
    public string Purpose => "Записать обнаруженный процесс в Process Intelligence Graph";
    public IReadOnlyList<string> ReactsTo => ["DriftsDetected"];
    public IReadOnlyList<string> Produces => ["GraphUpdated"];

    public async Task<IReadOnlyList<Signal>> ProcessAsync(Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        // The DFG is required and its absence throws InvalidOperationException. Variants and
        // matches default to empty lists, which yield a map with no variants and no links.
        var dfg = context.Get<DirectlyFollowsGraph>("mining.dfg")
            ?? throw new InvalidOperationException("DFG отсутствует в контексте");
        var variants = context.Get<IReadOnlyList<ProcessVariant>>("mining.variants") ?? [];
        var matches = context.Get<IReadOnlyList<EntityMatch>>("entity.matches") ?? [];

        // One map is kept per BusinessProcessId, and later runs reuse it instead of creating
        // another.
        var pigMap = await _dbContext.PigProcessMaps.FirstOrDefaultAsync(
            map => map.BusinessProcessId == context.BusinessProcessId, cancellationToken);
        if (pigMap is null)
        {
            // The N format renders the process id as 32 hex digits without hyphens.
            pigMap = new PigProcessMap
            {
                Id = Guid.NewGuid(),
                BusinessProcessId = context.BusinessProcessId,
                Name = $"discovery:{context.BusinessProcessId:N}",
                Description = "Автоматически обнаружен Discovery Engine"
            };

            _dbContext.PigProcessMaps.Add(pigMap);
        }
        else
        {
            // An existing map gets a version bump, and all its old steps and variants are removed
            // so the new run fully replaces them. The deletions are only tracked here and are
            // committed by the single SaveChangesAsync below, together with the inserts.
            pigMap.Version++;
            pigMap.UpdatedAt = DateTime.UtcNow;

            var oldSteps = await _dbContext.PigProcessSteps
                .Where(step => step.ProcessMapId == pigMap.Id)
                .ToListAsync(cancellationToken);
            _dbContext.PigProcessSteps.RemoveRange(oldSteps);

            var oldVariants = await _dbContext.PigProcessVariants
                .Where(variant => variant.ProcessMapId == pigMap.Id)
                .ToListAsync(cancellationToken);
            _dbContext.PigProcessVariants.RemoveRange(oldVariants);
        }

        // Two qualifying matches for the same activity name make ToDictionary throw
        // ArgumentException, and nothing is saved.
        var linkedByName = matches
            .Where(match => match.Confidence >= AutoLinkConfidence)
            .ToDictionary(match => match.MiningActivity, match => match);

        // StepOrder is the node's position in dfg.Nodes, so the stored order follows the graph's
        // node list.
        var steps = new List<PigProcessStep>();
        for (var index = 0; index < dfg.Nodes.Count; index++)
        {
            var node = dfg.Nodes[index];
            var step = new PigProcessStep
            {
                ProcessMapId = pigMap.Id,
                Name = node.ActivityName,
                StepOrder = index,
                AvgDuration = node.AvgDuration
            };

            // The link requires an exact, case-sensitive match of the activity name, since the
            // dictionary uses the default string comparer.
            if (linkedByName.TryGetValue(node.ActivityName, out var match))
            {
                step.LinkedMapNodeId = match.MapStepNodeId;
                step.MatchConfidence = match.Confidence;
            }

            steps.Add(step);
            _dbContext.PigProcessSteps.Add(step);
        }

        // Chains steps in node order into a linear sequence; this loop sets no NextStepId on the
        // last step.
        for (var index = 0; index < steps.Count - 1; index++)
        {
            steps[index].NextStepId = steps[index + 1].Id;
        }

        // Each fingerprint is computed from the joined sequence, so ["A","B","C"] becomes
        // "A->B->C". The first variant in the incoming list is marked as the golden path, so that
        // flag depends on the order the variants arrive in.
        for (var index = 0; index < variants.Count; index++)
        {
            var variant = variants[index];
            var sequence = string.Join("->", variant.ActivitySequence);
            var fingerprint = VariantFingerprint.Compute(sequence);
            _dbContext.PigProcessVariants.Add(new PigProcessVariant
            {
                ProcessMapId = pigMap.Id,
                Fingerprint = fingerprint,
                StepSequence = sequence,
                CaseCount = variant.CaseCount,
                IsGoldenPath = index == 0,
                AvgDuration = variant.AvgDuration
            });
        }

        // The map id is published only after the save succeeds, so PeopleInsightModule never
        // receives the id of an unsaved map.
        await _dbContext.SaveChangesAsync(cancellationToken);
        context.Set("pig.processMapId", pigMap.Id);

        _logger.LogInformation(
            "PigWriteModule: BusinessProcessId={BusinessProcessId} ContextId={ContextId} steps={Steps} variants={Variants}",
            context.BusinessProcessId, context.Id, steps.Count, variants.Count);

        // Слепок для корпоративного обучения (Story 15.11).
        await _snapshotService.CreateFromContextAsync(context, cancellationToken);

        // GraphUpdated is returned only on success; a failure above propagates as an exception
        // instead.
        return [Signal.Create("GraphUpdated", context.Id)];
    }
}

/*
 * Runs unattended root-cause investigations for critical insights produced earlier in a discovery
 * run. InvestigateAsync reads the process map id, anomalies, performance, drift and insights from
 * the shared DiscoveryContext and turns each critical insight into a subject. A subject with an
 * active finding seen within six hours reuses that finding. Up to three other subjects each get a
 * root-cause agent run, fed by BuildTriggerPayload and recorded through BuildEvidence. All
 * resulting narrations go to the finding lifecycle service in one batch under the source
 * "AutonomousRca", and the module emits no signals of its own.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Audit;
using WelveLia.AI.Models.BusinessProcesses;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Discovery.Models;
using WelveLia.AI.Services.Intelligence.Maf;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Автономное RCA-расследование критических аномалий без участия человека.
///
/// Критические инсайты из <c>insight.results</c> → по каждому субъекту запускается
/// <c>root-cause-investigation-maf</c> через <see cref="IMafAgentService"/>. Вердикт агента пишется
/// через <see cref="IFindingLifecycleService.UpsertAsync"/>; улики — в EvidenceJson. Идемпотентность: FindingKey стабилен
/// (<c>rca:{subject}</c>), апсерт обновляет вердикт без дублей.
/// </summary>
public sealed class AutonomousRcaModule : IDiscoveryModule
{
    // Не чаще раза в 6 ч на субъект.
    private static readonly TimeSpan ReinvestigateAfter = TimeSpan.FromHours(6);

    /// <summary>
    /// Serializes the evidence dictionary that InvestigateSubjectAsync stores as the finding's
    /// EvidenceJson.
    /// </summary>
    private static readonly JsonSerializerOptions EvidenceJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly AiDbContext dbContext;
    private readonly IMafAgentService mafAgentService;
    private readonly IFindingLifecycleService findingLifecycle;
    private readonly ILogger<AutonomousRcaModule> logger;

    // Расследование дорогое (агент + детерминированные инструменты): расследуем топ-N субъектов за прогон
    // — остальные перейдут в следующих прогонах по мере гашения ReinvestigateAfter.
    private const int MaxSubjectsPerRun = 3;

    public AutonomousRcaModule(
        AiDbContext dbContext,
        IMafAgentService mafAgentService,
        IFindingLifecycleService findingLifecycle,
        ILogger<AutonomousRcaModule> logger)
    {
        this.dbContext = dbContext;
        this.mafAgentService = mafAgentService;
        this.findingLifecycle = findingLifecycle;
        this.logger = logger;
    }

    public string Name => "AutonomousRca";

    public string Purpose => "Автономное RCA-расследование критических аномалий с цепочкой улик";

    /// <summary>
    /// The module runs only when the pipeline dispatches an "InsightsGenerated" signal.
    /// </summary>
    public IReadOnlyList<string> ReactsTo => ["InsightsGenerated"];

    public IReadOnlyList<string> Produces => [];

    /// <summary>
    /// Always returns an empty list, matching the empty Produces list. Any exception from the
    /// investigation is logged and swallowed here, so the signal completes either way.
    /// </summary>
    public async Task<IReadOnlyList<Signal>> ProcessAsync(Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        try
        {
            await InvestigateAsync(context, cancellationToken);
        }
        catch (Exception e)
        {
            // Пайплайн не должен падать из-за сбоя одного модуля.
            logger.LogError(e, "Непредвиденная ошибка в AutonomousRcaModule.ProcessAsync");
        }

        return [];
    }

    private async Task InvestigateAsync(DiscoveryContext context, CancellationToken cancellationToken)
    {
        // Without a process map id no finding can be stored or looked up, so the run stops.
        var pigMapId = context.GetValueOrDefault<Guid>("pig.processMapId");

        if (pigMapId == Guid.Empty)
        {
            return;
        }

        var observability = await dbContext.BusinessProcesses
            .Where(businessProcess => businessProcess.Id == context.BusinessProcessId)
            .Select(businessProcess => businessProcess.Observability)
            .FirstOrDefaultAsync(cancellationToken);

        // Processes whose Observability is below "Continuous", or that have no row, are skipped,
        // so autonomous investigation is opt-in per business process.
        if (!ObservabilityMode.IsAtLeast(observability, "Continuous"))
        {
            return;
        }

        var anomalies = context.Get<IReadOnlyList<PigAnomaly>>("anomaly.results") ?? [];
        var performance = context.Get<PerformanceAnalysisResult>("mining.performanceAnalysis");
        var drift = context.Get<DriftReport>("drift.report");

        var insights = context.Get<IReadOnlyList<PigInsight>>("insight.results") ?? [];
        // Picks the activity with the largest average sojourn time. It is null when performance is
        // missing or has no activities.
        var bottleneckActivity = performance?.ActivityPerformances
            .OrderByDescending(perf => perf.AvgSojournTime)
            .FirstOrDefault()?.Activity;

        // Subjects keep insight order and only the first spelling of a name survives. Example:
        // RelatedEntityId " Approval " becomes "Approval", and a later "approval" is dropped. A
        // critical insight with a blank id falls back to the slowest activity, or to "процесс" if
        // there is none.
        var subjects = insights
            .Where(insight => insight.Severity.Equals("Critical", StringComparison.OrdinalIgnoreCase))
            .Select(insight => string.IsNullOrWhiteSpace(insight.RelatedEntityId)
                ? bottleneckActivity ?? "процесс"
                : insight.RelatedEntityId.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (subjects.Count == 0)
        {
            return;
        }

        // Расследование дорогое (агент + детерминированные инструменты): топ-N субъектов
        // за прогон — остальные перейдут в следующих прогонах.
        // Subjects are not ranked here. Only subjects that need a new investigation count toward
        // the limit; reused ones do not, and the rest wait for later runs.
        if (subjects.Count > MaxSubjectsPerRun)
        {
            logger.LogInformation(
                "AutonomousRca: BusinessProcessId={BusinessProcessId} критических субъектов {Total}, расследуем топ-{Limit}",
                context.BusinessProcessId, subjects.Count, MaxSubjectsPerRun);
        }

        // Loads this module's earlier findings for the same map, keyed by FindingKey, so reuse
        // needs no further queries inside the loop.
        var existingByKey = (await dbContext.PigInsights
                .Where(insight => insight.ProcessMapId == pigMapId && insight.Source == "AutonomousRca")
                .ToListAsync(cancellationToken))
            .ToDictionary(insight => insight.FindingKey, insight => insight);
        var now = DateTime.UtcNow;
        var narrations = new List<FindingNarration>();
        var investigated = 0;

        foreach (var subject in subjects)
        {
            // Lower-casing matches the case-insensitive Distinct, so "Approval" always maps to
            // "rca:approval".
            var findingKey = $"rca:{subject.ToLowerInvariant()}";
            var subjectAnomalies = anomalies
                .Where(anomaly => string.Equals(anomaly.AffectedEntity, subject, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Недавнее (< ReinvestigateAfter) активное расследование этого субъекта переиспользуем
            // (evidenceJson сохраняет agentRunId). Старше порога — перерасследуем.
            if (existingByKey.TryGetValue(findingKey, out var existing)
                && existing.Status == "Active" && now - existing.LastSeenAt < ReinvestigateAfter)
            {
                // Reused findings are added to the batch as well, so UpsertAsync receives them
                // alongside fresh results. Their Recommendations and Confidence are sent as null.
                // Example: an Active finding last seen 4 h ago is reused. One seen 7 h ago, or one
                // that is not Active, is investigated again.
                narrations.Add(new FindingNarration(
                    findingKey, "RootCause", "Critical", existing.Title, existing.Description,
                    Recommendations: null, EvidenceJson: existing.EvidenceJson,
                    Confidence: null));

                continue;
            }

            // Skipped subjects get no narration in this batch.
            if (investigated >= MaxSubjectsPerRun)
            {
                continue;
            }

            // The slot is counted before the agent runs, so a failed or empty run still uses it.
            // Example: five subjects, the first reused, then the next three investigated and the
            // fifth skipped.
            investigated++;

            var narration = await InvestigateSubjectAsync(
                context, subject, subjectAnomalies, performance, drift, findingKey, cancellationToken);

            if (narration != null)
            {
                narrations.Add(narration);
            }
        }

        if (narrations.Count == 0)
        {
            return;
        }

        // One upsert covers the whole batch. Its counts of added, updated and resolved findings
        // are only logged.
        var status = await findingLifecycle.UpsertAsync(
            pigMapId,
            context.Id,
            context.ProcessName,
            "AutonomousRca",
            narrations,
            cancellationToken);

        logger.LogInformation(
            "AutonomousRca: BusinessProcessId={BusinessProcessId} RCA-находок {Added} новых, {Updated} обновлено, {Resolved} разрешено",
            context.BusinessProcessId, status.Added, status.Updated, status.Resolved);
    }

    /// <summary>
    /// Returns null when the agent cannot start, does not finish with "Completed", or returns blank
    /// text. The caller then leaves that subject out of the batch.
    /// </summary>
    private async Task<FindingNarration?> InvestigateSubjectAsync(
        DiscoveryContext context,
        string subject,
        IReadOnlyList<PigAnomaly> subjectAnomalies,
        PerformanceAnalysisResult? performance,
        DriftReport? drift,
        string findingKey,
        CancellationToken cancellationToken)
    {
        // The evidence is built before the run, and the run's id and time are added only on
        // success.
        var evidence = BuildEvidence(subject, subjectAnomalies, performance, drift);
        var triggerPayload = BuildTriggerPayload(subject, subjectAnomalies, performance, drift);

        AgentSessionRecord run;

        try
        {
            // The idempotency token combines the context id with the finding key, tying the start
            // to this run and subject. The scheduler system actor stands in for a user.
            run = await mafAgentService.StartAsync(
                new MafAgentStartInput
                {
                    AgentId = "root-cause-investigation-maf",
                    BusinessProcessId = context.BusinessProcessId,
                    ActorUserId = SystemActorIds.Scheduler,
                    EntryPoint = "AutonomousTrigger",
                    TriggerPayload = triggerPayload,
                    IdempotencyToken = $"auto-rca:{context.Id}:{findingKey}"
                },
                cancellationToken);
        }
        catch (Exception e)
        {
            logger.LogWarning(e,
                "AutonomousRca: запуск RCA-агента не удался для субъекта «{Subject}» — пропускаем", subject);

            return null;
        }

        if (run.Status != "Completed" || string.IsNullOrWhiteSpace(run.FinalText))
        {
            logger.LogWarning(
                "AutonomousRca: RCA-агент не дал результат для «{Subject}» (status={Status})", subject, run.Status);

            return null;
        }

        evidence["agentRunId"] = run.Id;
        // Falls back to the current UTC time when the run reports no completion time.
        evidence["investigatedAt"] = run.CompletedAt ?? DateTime.UtcNow;

        // The title is derived from the subject and the agent's final text becomes the
        // description. Only the serialized evidence is filled among the optional fields.
        return new FindingNarration(
            findingKey,
            "RootCause",
            "Critical",
            $"Корневая причина: {subject}",
            run.FinalText,
            null,
            null,
            JsonSerializer.Serialize(evidence, EvidenceJsonOptions),
            null);
    }

    /// <summary>
    /// Collects the facts handed to the agent into a name-to-value map for JSON. Anomalies are
    /// always present, possibly as an empty list. Bottleneck and drift appear only when data
    /// exists.
    /// </summary>
    private static Dictionary<string, object?> BuildEvidence(
        string subject,
        IReadOnlyList<PigAnomaly> subjectAnomalies,
        PerformanceAnalysisResult? performance,
        DriftReport? drift)
    {
        var evidence = new Dictionary<string, object?>
        {
            ["subject"] = subject,
            ["anomalies"] = subjectAnomalies
                .Select(anomaly => new { type = anomaly.Type, severity = anomaly.Severity, description = anomaly.Description })
                .ToList()
        };

        // Bottleneck data is attached only when the subject equals an activity name, ignoring
        // case. Subjects taken from RelatedEntityId or "процесс" may not match any.
        var activity = performance?.ActivityPerformances
            .FirstOrDefault(perf => string.Equals(perf.Activity, subject, StringComparison.OrdinalIgnoreCase));

        if (activity != null)
        {
            // Minutes are rounded to one decimal, so 95.04 becomes 95.0.
            evidence["bottleneck"] = new
            {
                activity = activity.Activity,
                avgSojournMinutes = Math.Round(activity.AvgSojournTime.TotalMinutes, 1)
            };
        }

        if (drift != null)
        {
            // Each drift score is rounded to two decimals, so 0.4567 becomes 0.46.
            evidence["drift"] = new
            {
                structural = Math.Round(drift.StructuralDriftScore, 2),
                frequency = Math.Round(drift.FrequencyDriftScore, 2),
                performance = Math.Round(drift.PerformanceDriftScore, 2)
            };
        }

        return evidence;
    }

    /// <summary>
    /// Builds the Russian prompt for the agent. It tells the agent it is working unattended and
    /// must return a finished report in a fixed structure, with no questions back.
    /// </summary>
    private static string BuildTriggerPayload(
        string subject,
        IReadOnlyList<PigAnomaly> subjectAnomalies,
        PerformanceAnalysisResult? performance,
        DriftReport? drift)
    {
        // Each anomaly is rendered as "[Severity] Type: Description" and joined with "; ". With no
        // matching anomalies a generic bottleneck symptom is used instead.
        var symptoms = subjectAnomalies.Count > 0
            ? string.Join("; ", subjectAnomalies.Select(anomaly => $"[{anomaly.Severity}] {anomaly.Type}: {anomaly.Description}"))
            : "критическая задержка / узкое место по данным пайплайна";

        var activity = performance?.ActivityPerformances
            .FirstOrDefault(perf => string.Equals(perf.Activity, subject, StringComparison.OrdinalIgnoreCase));

        // The F0 format rounds to whole minutes, so 12.6 becomes "13". The sentence is omitted
        // when the subject is not a known activity.
        var bottleneckPart = activity != null
            ? $" Среднее время на этапе ≈ {activity.AvgSojournTime.TotalMinutes:F0} мин."
            : string.Empty;

        return $"АВТОНОМНЫЙ РЕЖИМ (рядом нет человека, твой ответ финальный). Расследуй критическую "
               + $"проблему на этапе «{subject}». Симптомы: {symptoms}.{bottleneckPart} "
               + "Выдай ЗАКОНЧЕННЫЙ отчёт строго в формате: Что найдено → Гипотезы причин с уверенностью → Конкретные рекомендации. Без вступлений, без встречных вопросов, на русском.";
    }
}

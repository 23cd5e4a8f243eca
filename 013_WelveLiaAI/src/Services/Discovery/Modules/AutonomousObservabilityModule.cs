/*
 * After a discovery run reports generated insights, this asks an advisor agent which observability
 * mode suits the business process and records the answer as a process-level finding, without
 * changing the mode. ProcessAsync wraps AdviseAsync, which needs a persisted process-map id and a
 * current mode passing the "Continuous" check. It then either re-submits a recent open advisory or
 * calls AdviseModeAsync to run the agent. AdviseModeAsync parses the agent's text with
 * ExtractRecommendedMode and builds a FindingNarration that the lifecycle service upserts under
 * one fixed finding key per process map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Audit;
using WelveLia.AI.Models.BusinessProcesses;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Intelligence.Maf;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Simple autonomy: after a mining run that produced insights, this module asks the observability
/// advisor agent to recommend the optimal observability mode and persists its recommendation as a finding.
/// It recommends — it never changes the observability mode. Best-effort: any failure is logged and swallowed.
/// </summary>
public sealed class AutonomousObservabilityModule : IDiscoveryModule
{
    /// <summary>
    /// Window during which an open advisory is re-submitted instead of starting a new agent run:
    /// last seen 5 hours ago is reused, 13 hours ago triggers a fresh run.
    /// </summary>
    private static readonly TimeSpan ReuseAfter = TimeSpan.FromHours(12);
    /// <summary>
    /// Makes the evidence JSON keys camelCase, matching the lowercase-first keys built in
    /// AdviseModeAsync.
    /// </summary>
    private static readonly JsonSerializerOptions EvidenceJsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Single key per process map, so each run updates the same advisory finding instead of adding
    /// another.
    /// </summary>
    private const string AdvisoryFindingKey = "observability-advisory";

    private readonly AiDbContext _dbContext;
    private readonly IMafAgentService _mafAgentService;
    private readonly IFindingLifecycleService _findingLifecycle;
    private readonly ILogger<AutonomousObservabilityModule> _logger;

    public AutonomousObservabilityModule(
        AiDbContext dbContext,
        IMafAgentService mafAgentService,
        IFindingLifecycleService findingLifecycle,
        ILogger<AutonomousObservabilityModule> logger)
    {
        _dbContext = dbContext;
        _mafAgentService = mafAgentService;
        _findingLifecycle = findingLifecycle;
        _logger = logger;
    }

    public string Name => "AutonomousObservability";

    public string Purpose => "Автономная рекомендация режима наблюдения с обоснованием";

    /// <summary>
    /// Only "InsightsGenerated" signals invoke this module, and since Produces is empty it emits no
    /// follow-up signals.
    /// </summary>
    public IReadOnlyList<string> ReactsTo => ["InsightsGenerated"];

    public IReadOnlyList<string> Produces => [];

    /// <summary>
    /// Exceptions from the whole advisory path are logged here and not rethrown, so a failure never
    /// reaches the caller.
    /// </summary>
    public async Task<IReadOnlyList<Signal>> ProcessAsync(Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        try
        {
            await AdviseAsync(context, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Непредвиденная ошибка в AutonomousObservabilityModule.ProcessAsync");
        }

        return [];
    }

    private async Task AdviseAsync(DiscoveryContext context, CancellationToken cancellationToken)
    {
        // The map id is read from context values set earlier in the run; Guid.Empty means no map
        // was saved.
        var pigMapId = context.GetValueOrDefault<Guid>("pig.processMapId");
        if (pigMapId == Guid.Empty)
        {
            return; // nothing was persisted, so there is no PIG region to advise about
        }

        // FirstOrDefaultAsync yields null when no business process row matches the context's id.
        var currentMode = await _dbContext.BusinessProcesses
            .Where(businessProcess => businessProcess.Id == context.BusinessProcessId)
            .Select(businessProcess => businessProcess.Observability)
            .FirstOrDefaultAsync(cancellationToken);

        // Advice is only produced when the current mode passes ObservabilityMode.IsAtLeast against
        // "Continuous".
        if (!ObservabilityMode.IsAtLeast(currentMode, "Continuous"))
        {
            return;
        }

        // Looks up the earlier advisory for this map by source and finding key, whatever its
        // status.
        var existing = await _dbContext.PigInsights
            .FirstOrDefaultAsync(insight => insight.ProcessMapId == pigMapId
                && insight.Source == "AutonomousAdvisory"
                && insight.FindingKey == AdvisoryFindingKey, cancellationToken);

        // Reuse needs both an Active status and a LastSeenAt inside ReuseAfter; a closed or stale
        // advisory falls through to a new agent run.
        if (existing is { Status: "Active" } && DateTime.UtcNow - existing.LastSeenAt < ReuseAfter)
        {
            // The open advice is still fresh — just refresh presence, do not spend a new agent run.
            var stillOpen = new FindingNarration(
                AdvisoryFindingKey,
                "ObservabilityAdvisory",
                existing.Severity,
                existing.Title,
                existing.Description,
                null,
                null,
                existing.EvidenceJson,
                null);
            // Re-submits the stored severity, title, description and evidence unchanged under the
            // same key and source.
            await _findingLifecycle.UpsertAsync(pigMapId, context.Id, context.ProcessName, "AutonomousAdvisory",
                [stillOpen], cancellationToken, surface: "Process");
            return;
        }

        // A null result means the agent could not start or gave no usable answer, and nothing is
        // upserted.
        var advice = await AdviseModeAsync(context, currentMode, cancellationToken);
        if (advice is null)
        {
            return;
        }

        var result = await _findingLifecycle.UpsertAsync(pigMapId, context.Id, context.ProcessName, "AutonomousAdvisory",
            [advice], cancellationToken, surface: "Process");
        _logger.LogInformation(
            "AutonomousObservability: BusinessProcessId={BusinessProcessId} рекомендация режима — {Added} новых, {Updated} обновлено",
            context.BusinessProcessId, result.Added, result.Updated);
    }

    /// <summary>Runs the observability-advisor agent and turns its recommendation into a finding; <c>null</c> when unusable.</summary>
    private async Task<FindingNarration?> AdviseModeAsync(DiscoveryContext context, string currentMode, CancellationToken cancellationToken)
    {
        AgentSessionRecord session;
        try
        {
            // The idempotency token is built from context.Id, so repeat calls within one discovery
            // run carry the same token.
            session = await _mafAgentService.StartAsync(new MafAgentStartInput
            {
                AgentId = "observability-advisor-maf",
                BusinessProcessId = context.BusinessProcessId,
                ActorUserId = SystemActorIds.Scheduler,
                EntryPoint = "AutonomousTrigger",
                TriggerPayload = BuildTriggerPayload(currentMode),
                IdempotencyToken = $"auto-advisory:{context.Id}"
            }, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AutonomousObservability: запуск advisor-агента не удался для BP {BusinessProcessId} — пропускаем",
                context.BusinessProcessId);
            return null;
        }

        // Only a completed session with non-blank final text is turned into a finding.
        if (session.Status != "Completed" || string.IsNullOrWhiteSpace(session.FinalText))
        {
            _logger.LogWarning("AutonomousObservability: advisor-агент не дал результат (status={Status})", session.Status);
            return null;
        }

        // Case-insensitive comparison means a recommendation of "continuous" against current
        // "Continuous" is not actionable; with current "Continuous" and recommended "Autonomous"
        // it is, giving severity "Warning".
        var recommendedMode = ExtractRecommendedMode(session.FinalText);
        // Recommending the mode the process already has is informational, not actionable.
        var isActionable = recommendedMode is not null
            && !recommendedMode.Equals(currentMode, StringComparison.OrdinalIgnoreCase);

        // When CompletedAt is missing, the current UTC time stands in as the investigation time.
        var evidence = new Dictionary<string, object?>
        {
            ["currentMode"] = currentMode,
            ["recommendedMode"] = recommendedMode,
            ["agentRunId"] = session.Id,
            ["investigatedAt"] = session.CompletedAt ?? DateTime.UtcNow
        };

        // The agent's full text becomes the description; the title names the mode only when one
        // was found.
        return new FindingNarration(
            AdvisoryFindingKey,
            "ObservabilityAdvisory",
            isActionable ? "Warning" : "Info",
            recommendedMode is null ? "Рекомендация по режиму наблюдения" : $"Рекомендация режима наблюдения: {recommendedMode}",
            session.FinalText,
            null,
            null,
            JsonSerializer.Serialize(evidence, EvidenceJsonOptions),
            null);
    }

    /// <summary>The agent leads its recommendation with the mode; the first known-mode mention is that recommendation.</summary>
    private static string? ExtractRecommendedMode(string narrative)
    {
        // Every mode name is checked and the smallest match index wins: for "РЕКОМЕНДАЦИЯ:
        // Reactive, not Continuous", Reactive sits at index 14 and is returned before Continuous.
        // The result is null when no name appears.
        string? recommended = null;
        var earliest = int.MaxValue;
        foreach (var mode in new[] { "Off", "Manual", "Reactive", "Continuous", "Autonomous" })
        {
            var index = narrative.IndexOf(mode, StringComparison.OrdinalIgnoreCase);
            if (index >= 0 && index < earliest)
            {
                earliest = index;
                recommended = mode;
            }
        }

        return recommended;
    }

    /// <summary>
    /// The prompt asks for a leading "РЕКОМЕНДАЦИЯ: &lt;Режим&gt;" line, which is the format that
    /// ExtractRecommendedMode's earliest-match rule depends on.
    /// </summary>
    private static string BuildTriggerPayload(string currentMode) =>
        $"АВТОНОМНЫЙ РЕЖИМ (рядом нет человека, твой ответ финальный). Текущий режим наблюдения — «{currentMode}». Изучи сводку процесса и порекомендуй оптимальный режим (Off / Manual / Reactive / Continuous / Autonomous). Начни ответ строкой «РЕКОМЕНДАЦИЯ: <Режим>», затем 2-3 предложения обоснования с конкретными цифрами. НЕ применяй смену режима — только рекомендация. Без вступлений и встречных вопросов, на русском.";
}

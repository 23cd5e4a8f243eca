/*
 * Checks a business process's active standing directives against the current run's findings when
 * an anomalies signal arrives, then returns one directives-evaluated signal on every path that
 * completes. It reads the process's observability first and stops early if observability is below
 * continuous or there are no active directives. Each directive goes to the evaluator for its tier.
 * A triggered directive runs through the action engine and updates its counters, and every
 * evaluated directive gets an execution record. Triggered semantic directives may be compiled into
 * structured conditions, and all changes are saved in one call at the end.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Models.BusinessProcesses;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Services.Discovery.Directives;
using WelveLia.AI.Services.Discovery.Models;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Модуль оценки standing orders против findings текущего прогона.
/// </summary>
public sealed class DirectiveEvaluationModule : IDiscoveryModule
{
    private readonly AiDbContext _db;
    private readonly IDirectiveCompiler _compiler;
    private readonly IActionEngine _actionEngine;
    private readonly ILogger<DirectiveEvaluationModule> _logger;
    private readonly Dictionary<DirectiveTier, IDirectiveEvaluator> _evaluatorMap;

    /// <summary>
    /// Minimum trigger count before a semantic directive's prompt is compiled; for example, the
    /// fifth trigger raises TimesTriggered to 5 and the attempt is made.
    /// </summary>
    private const int PromotionThreshold = 5;

    public DirectiveEvaluationModule(
        AiDbContext dbContext,
        IEnumerable<IDirectiveEvaluator> evaluators,
        IDirectiveCompiler compiler,
        IActionEngine actionEngine,
        ILogger<DirectiveEvaluationModule> logger)
    {
        _db = dbContext;
        _compiler = compiler;
        _actionEngine = actionEngine;
        _logger = logger;
        // ToDictionary throws if two evaluators report the same tier, so each tier maps to at most
        // one evaluator; a tier with none is only discovered per directive during processing.
        _evaluatorMap = evaluators.ToDictionary(e => e.SupportedTier);
    }

    public string Name => "DirectiveEvaluation";
    public string Purpose => "Оценить standing directives против findings текущего прогона";
    public IReadOnlyList<string> ReactsTo => ["AnomaliesFound"];
    public IReadOnlyList<string> Produces => ["DirectivesEvaluated"];

    public async Task<IReadOnlyList<Signal>> ProcessAsync(Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        // Директивы оцениваются только при непрерывном наблюдении за объектом.
        var observability = await _db.BusinessProcesses
            .Where(bp => bp.Id == context.BusinessProcessId)
            .Select(bp => bp.Observability)
            .FirstOrDefaultAsync(cancellationToken);
        // Any mode below continuous ends here without loading directives or writing anything.
        if (!ObservabilityMode.IsAtLeast(observability, "Continuous"))
        {
            _logger.LogInformation("DirectiveEvaluationModule: BusinessProcessId={BusinessProcessId} в режиме {Mode} — директивы не оцениваются",
                context.BusinessProcessId, observability);
            return [Signal.Create("DirectivesEvaluated", context.Id)];
        }

        var directives = await _db.PigDirectives
            .Where(directive => directive.BusinessProcessId == context.BusinessProcessId && directive.Status == DirectiveStatus.Active)
            .ToListAsync(cancellationToken);

        if (directives.Count == 0)
            return [Signal.Create("DirectivesEvaluated", context.Id)];

        // Built once and shared by every directive in this run.
        var evalContext = await BuildEvaluationContextAsync(context, cancellationToken);

        foreach (var directive in directives)
        {
            // A skipped directive gets no execution record and no counter changes.
            if (!_evaluatorMap.TryGetValue(directive.Tier, out var evaluator))
            {
                _logger.LogWarning("Нет evaluator для Tier {Tier}, directive '{Name}' пропущена", directive.Tier, directive.Name);
                continue;
            }

            var result = await evaluator.EvaluateAsync(directive, evalContext, cancellationToken);
            var execution = new PigDirectiveExecution
            {
                DirectiveId = directive.Id,
                DiscoveryContextId = context.Id,
                Triggered = result.Triggered,
                Reasoning = result.Reasoning
            };

            if (result.Triggered)
            {
                // The action result is stored on the execution record, and the counters are raised
                // after the action has run.
                execution.ActionResult = await _actionEngine.ExecuteAsync(directive, result, cancellationToken);
                directive.TimesTriggered++;
                directive.LastTriggeredAt = DateTime.UtcNow;

                // Promotion is checked after the increment, so the current trigger counts toward
                // the threshold.
                if (directive.Tier == DirectiveTier.Tier2_Semantic)
                    await TryPromoteAsync(directive, cancellationToken);
            }

            directive.TimesEvaluated++;
            directive.UpdatedAt = DateTime.UtcNow;
            _db.PigDirectiveExecutions.Add(execution);
        }

        // Executions, counters and promotions are persisted together; if an evaluator or action
        // throws earlier, this save is never reached.
        await _db.SaveChangesAsync(cancellationToken);
        return [Signal.Create("DirectivesEvaluated", context.Id)];
    }

    private async Task TryPromoteAsync(PigDirective directive, CancellationToken cancellationToken)
    {
        // Also guards its own preconditions, so it is harmless if called for a directive that is
        // not eligible.
        if (directive.Tier != DirectiveTier.Tier2_Semantic
            || directive.TimesTriggered < PromotionThreshold
            || directive.PromotionAttempted
            || string.IsNullOrWhiteSpace(directive.SemanticPrompt))
            return;

        // Set before compiling, so a failed or throwing compile is not retried on later triggers;
        // the flag is persisted by the caller's save.
        directive.PromotionAttempted = true;

        try
        {
            var compiled = await _compiler.CompileAsync(directive.SemanticPrompt, directive.BusinessProcessId, cancellationToken);
            // Success alone is not enough: null or empty conditions leave the directive at Tier 2.
            if (compiled.Success && compiled.Conditions is { Length: > 0 })
            {
                directive.Tier = DirectiveTier.Tier1_Structured;
                directive.ConditionsJson = DirectiveConditionSerializer.Serialize(compiled.Conditions);
                _logger.LogInformation("Directive '{Name}' promoted to Tier 1", directive.Name);
                return;
            }

            _logger.LogInformation("Promotion failed for '{Name}': {Error}", directive.Name, compiled.ErrorMessage ?? "пустые условия");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка promotion для directive '{Name}'", directive.Name);
        }
    }

    private async Task<EvaluationContext> BuildEvaluationContextAsync(DiscoveryContext context, CancellationToken cancellationToken)
    {
        // Missing anomaly results become an empty array, so evaluators never see null anomalies.
        var evalContext = new EvaluationContext
        {
            ProjectId = 0,
            DiscoveryContextId = context.Id,
            DriftReport = context.Get<DriftReport>("drift.report"),
            Anomalies = context.Get<IReadOnlyList<PigAnomaly>>("anomaly.results") ?? Array.Empty<PigAnomaly>()
        };

        var pigMapId = context.GetValueOrDefault<Guid>("pig.processMapId");
        // Without a process map, steps, variants and insights keep whatever the record initializes
        // them to.
        if (pigMapId == Guid.Empty)
            return evalContext;

        // The record copy adds the map data, and insights are capped at the ten newest by
        // CreatedAt.
        return evalContext with
        {
            Steps = await _db.PigProcessSteps
                .Where(step => step.ProcessMapId == pigMapId)
                .ToListAsync(cancellationToken),
            Variants = await _db.PigProcessVariants
                .Where(variant => variant.ProcessMapId == pigMapId)
                .ToListAsync(cancellationToken),
            RecentInsights = await _db.PigInsights
                .Where(insight => insight.ProcessMapId == pigMapId)
                .OrderByDescending(insight => insight.CreatedAt)
                .Take(10)
                .ToListAsync(cancellationToken)
        };
    }
}

/*
 * Reacts to the DirectivesEvaluated signal by evaluating a business process's active OnRun
 * comparison rules against the run that just finished. ProcessAsync reads the process's
 * Observability setting and loads the matching rules. It then takes the run's traces from the
 * shared context under "mining.traces", builds one snapshot from them, saves it, and passes that
 * snapshot to the evaluator once per rule. Every exit path, including a caught exception, returns
 * the same single ComparisonMonitored signal, so downstream modules carry on whether or not
 * monitoring ran.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Comparison;
using WelveLia.AI.Services.Comparison.Monitoring;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Модуль оценки правил мониторинга сравнения после завершения прогона. Подписан на
/// сигнал <c>DirectivesEvaluated</c> и оценивает правила процесса с
/// <c>Trigger="OnRun"</c>, материализуя прогон как <see cref="ProcessSnapshot"/> с
/// <c>Source="separate-run"</c>.
/// </summary>
public sealed class ComparisonMonitoringModule : IDiscoveryModule
{
    /// <summary>
    /// One context serves the observability lookup, the rule query, the snapshot save and the
    /// tracker clearing between rule evaluations.
    /// </summary>
    private readonly AiDbContext dbContext;
    private readonly SnapshotBuilder snapshotBuilder;
    private readonly IComparisonRuleEvaluator evaluator;
    private readonly ILogger<ComparisonMonitoringModule> logger;

    /// <summary>Создаёт модуль с контекстом БД, построителем снимка, оценщиком правил и логгером.</summary>
    public ComparisonMonitoringModule(
        AiDbContext dbContext, SnapshotBuilder snapshotBuilder,
        IComparisonRuleEvaluator evaluator, ILogger<ComparisonMonitoringModule> logger)
    {
        this.dbContext = dbContext; this.snapshotBuilder = snapshotBuilder;
        this.evaluator = evaluator; this.logger = logger;
    }

    /// <summary>Уникальное имя модуля в графе.</summary>
    public string Name => "ComparisonMonitoring";

    /// <summary>Назначение модуля.</summary>
    public string Purpose => "Оценить OnRun-правила мониторинга сравнения по завершении прогона";

    /// <summary>Реагирует на завершение директив.</summary>
    public IReadOnlyList<string> ReactsTo => ["DirectivesEvaluated"];

    /// <summary>Производит сигнал мониторинга сравнения.</summary>
    public IReadOnlyList<string> Produces => ["ComparisonMonitored"];

    /// <summary>
    /// Оценивает OnRun-правила по трейсам из разделяемого состояния. Ошибки логируются и
    /// глотаются — ломать завершение прогона из-за мониторинга нельзя.
    /// </summary>
    public async Task<IReadOnlyList<Signal>> ProcessAsync(Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        // Built up front so that early exits, the normal end and the catch block all return the
        // same signal carrying the run id.
        var settled = new[] { Signal.Create("ComparisonMonitored", context.Id) };
        try
        {
            var observability = await dbContext.BusinessProcesses
                .Where(bp => bp.Id == context.BusinessProcessId)
                .Select(bp => bp.Observability)
                .FirstOrDefaultAsync(cancellationToken);
            // Only the exact string "Off" skips evaluation; a process that is not found yields
            // null and is not treated as Off.
            if (observability == "Off")
            {
                logger.LogInformation("ComparisonMonitoringModule: BusinessProcessId={BusinessProcessId} в режиме Off — пропуск OnRun-правил", context.BusinessProcessId);
                return settled;
            }

            var rules = await dbContext.ComparisonRules
                .Where(rule => rule.BusinessProcessId == context.BusinessProcessId
                               && rule.Status == "Active" && rule.Trigger == "OnRun")
                .ToListAsync(cancellationToken);
            // With no active OnRun rules, no snapshot is built or saved.
            if (rules.Count == 0) return settled;

            // A missing context entry is treated like an empty list, so the module skips instead
            // of throwing.
            var traces = context.Get<IReadOnlyList<WelveLia.Mining.Models.EventTrace>>("mining.traces")
                         ?? Array.Empty<WelveLia.Mining.Models.EventTrace>();
            if (traces.Count == 0)
            {
                logger.LogInformation("ComparisonMonitoringModule: прогон BusinessProcessId={BusinessProcessId} без трейсов — пропуск", context.BusinessProcessId);
                return settled;
            }

            // The snapshot is labelled with the run id in N format (32 hex digits, no hyphens),
            // marked as not truncated, given no time window and tied to the run id.
            var candidate = snapshotBuilder.BuildFromTraces(
                context.BusinessProcessId, $"Прогон {context.Id:N}", "separate-run",
                traces, isTruncated: false, windowFrom: null, windowTo: null, runId: context.Id);
            dbContext.ProcessSnapshots.Add(candidate);
            // Persisted once, before any rule sees it, so every rule is evaluated against the same
            // stored snapshot.
            await dbContext.SaveChangesAsync(cancellationToken);

            foreach (var rule in rules)
            {
                await evaluator.EvaluateAsync(rule, candidate, cancellationToken);
                // Clearing detaches every tracked entity, including the candidate, so state
                // tracked while evaluating one rule is not carried into the next.
                dbContext.ChangeTracker.Clear();
            }
        }
        catch (Exception ex)
        {
            // Any failure, cancellation included, is logged and swallowed here; a snapshot already
            // saved stays in the database.
            logger.LogError(ex, "ComparisonMonitoringModule: ошибка для BusinessProcessId={BusinessProcessId}", context.BusinessProcessId);
        }

        return settled;
    }
}

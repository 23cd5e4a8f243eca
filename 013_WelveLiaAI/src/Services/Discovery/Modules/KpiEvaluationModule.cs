using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Persistence;
using WelveLia.Mining.Abstractions;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Discovery-модуль оценки KPI/SLA на каждой обнаруженной модели: нарушения целевых значений
/// длительности/повторов/пропускной способности.
/// </summary>
/// <remarks>
/// Реагирует на сигнал <c>MiningCompleted</c>. Цели загружаются из таблицы
/// <c>BusinessProcessKpiTargets</c> для бизнес-процесса discovery-контекста. Сами нарушения —
/// чистая арифметика по готовому анализу, LLM не вызывается. Результат кладётся в
/// <c>kpi.evaluation</c>.
/// </remarks>
public sealed class KpiEvaluationModule : IDiscoveryModule
{
    private readonly AiDbContext _dbContext;
    private readonly IKpiEvaluationService _kpiEvaluationService;

    public KpiEvaluationModule(AiDbContext dbContext, IKpiEvaluationService kpiEvaluationService)
    {
        _dbContext = dbContext;
        _kpiEvaluationService = kpiEvaluationService;
    }

    public string Name => "KpiEvaluation";

    public string Purpose => "Оценка KPI/SLA: пороги длительности, повторов и пропускной способности";

    public IReadOnlyList<string> ReactsTo => ["MiningCompleted"];

    public IReadOnlyList<string> Produces => [];

    public async Task<IReadOnlyList<Signal>> ProcessAsync(
        Signal signal,
        DiscoveryContext context,
        CancellationToken cancellationToken)
    {
        // Read-only query: the rows are only mapped to KpiTarget, so change tracking is not
        // needed.
        var targetEntities = await _dbContext.BusinessProcessKpiTargets
            .AsNoTracking()
            .Where(target => target.BusinessProcessId == context.BusinessProcessId)
            .ToListAsync(cancellationToken);

        // Без настроенных целей модуль ничего не делает.
        if (targetEntities.Count == 0)
        {
            // Without targets, kpi.evaluation is left unset, so readers must allow for its
            // absence. No signals are emitted on either path, matching the empty Produces.
            return [];
        }

        // Either value may be null when mining did not set it. Both are passed to Evaluate as they
        // are.
        var traces = context.Get<IReadOnlyList<WelveLia.Mining.Models.EventTrace>>("mining.traces");
        var performanceAnalysis = context.Get<WelveLia.Mining.Models.PerformanceAnalysisResult>(
            "mining.performanceAnalysis");

        // Rows are mapped to the mining-layer KpiTarget, so the evaluation service receives no
        // persistence entities.
        var targets = targetEntities
            .Select(target => new WelveLia.Mining.Models.Kpi.KpiTarget(
                target.Kind,
                target.Name,
                target.TargetValue,
                target.Activity,
                target.ToActivity))
            .ToList();

        var result = _kpiEvaluationService.Evaluate(targets, traces, performanceAnalysis);
        context.Set("kpi.evaluation", result);

        return [];
    }
}

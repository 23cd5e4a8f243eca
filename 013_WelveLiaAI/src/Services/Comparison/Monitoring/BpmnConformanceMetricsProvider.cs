using WelveLia.AI.Models.Comparison;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Comparison.Monitoring;

/// <summary>
/// Поставщик метрик соответствия, основанный на <see cref="BpmnConformanceService"/>:
/// проверяет BPMN-модель фазы «до» (снапшот <c>BpmnModel</c>) против
/// снапшота журнала фазы «после» — фитнес, precision и число отклонений.
/// </summary>
public sealed class BpmnConformanceMetricsProvider : IConformanceMetricsProvider
{
    private readonly BpmnConformanceService _conformanceService;

    public BpmnConformanceMetricsProvider(BpmnConformanceService conformanceService)
    {
        _conformanceService = conformanceService;
    }

    /// <inheritdoc />
    public async Task<ConformanceMetrics> ComputeAsync(
        ProcessSnapshot bpmnBaseline, ProcessSnapshot candidateLog, CancellationToken cancellationToken)
    {
        // Only the snapshot ids are passed, so both snapshots must already be stored for the check
        // to find them.
        ConformanceCheckResult result = await _conformanceService.CheckAsync(bpmnBaseline.Id, candidateLog.Id, cancellationToken);
        // Throws if the status string does not exactly match a ConformanceStatus member name,
        // because the comparison is case-sensitive.
        ConformanceStatus status = Enum.Parse<ConformanceStatus>(result.Status);

        return new ConformanceMetrics(result.Fitness, result.Precision, result.DeviationCount, status);
    }
}

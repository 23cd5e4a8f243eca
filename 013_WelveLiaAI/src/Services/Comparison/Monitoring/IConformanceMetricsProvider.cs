/*
 * Computes ConformanceMetrics from two ProcessSnapshot entities, a BPMN baseline and a candidate
 * log, passed in that order.
 */
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Comparison.Monitoring;

public interface IConformanceMetricsProvider
{
    Task<ConformanceMetrics> ComputeAsync(
        ProcessSnapshot bpmnBaseline,
        ProcessSnapshot candidateLog,
        CancellationToken cancellationToken);
}

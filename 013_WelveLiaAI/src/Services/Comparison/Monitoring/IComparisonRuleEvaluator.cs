/*
 * Contract that evaluates one ComparisonRule against a candidate ProcessSnapshot and returns no
 * value.
 */
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Comparison.Monitoring;

public interface IComparisonRuleEvaluator
{
    Task EvaluateAsync(ComparisonRule rule, ProcessSnapshot candidate, CancellationToken cancellationToken);
}

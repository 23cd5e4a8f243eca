/*
 * Contract that dispatches a ComparisonRuleAlert together with its ComparisonRule entity.
 */
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Comparison.Monitoring;

public interface IComparisonAlertDispatcher
{
    Task DispatchAsync(ComparisonRuleAlert alert, ComparisonRule rule, CancellationToken cancellationToken);
}

/*
 * Loads OptimizationOperationActivity for a list of requests and returns it in a read-only
 * dictionary keyed by int.
 */
namespace WelveLia.Services.TaskMining;

public interface IOptimizationWorkdayContextSource
{
    Task<IReadOnlyDictionary<int, OptimizationOperationActivity>> LoadAsync(
        IReadOnlyList<OptimizationActivityRequest> requests,
        CancellationToken cancellationToken);
}

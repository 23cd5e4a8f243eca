/*
 * Contract that creates an analysis snapshot from a DiscoveryContext; cancellation is optional.
 */
using WelveLia.AI.Services.Discovery;

namespace WelveLia.AI.Services.CorporateMemoryLearning;

public interface IAnalysisSnapshotService
{
    Task CreateFromContextAsync(DiscoveryContext context, CancellationToken cancellationToken = default);
}

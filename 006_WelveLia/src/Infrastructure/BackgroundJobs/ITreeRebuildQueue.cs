/*
 * Obsolete queue of map ids for rebuilding analytic and product tree roots. Each kind has its own
 * enqueue method and its own try-dequeue method.
 */
namespace WelveLia.Infrastructure.BackgroundJobs;

[Obsolete("Tree rebuild queue is no longer used. Tree consistency is maintained by TreeConsistencyValidator.")]
public interface ITreeRebuildQueue
{
    void EnqueueAnalyticRoot(Guid mapId);
    void EnqueueProductRoot(Guid mapId);
    bool TryDequeueAnalytic(out Guid mapId);
    bool TryDequeueProduct(out Guid mapId);
}

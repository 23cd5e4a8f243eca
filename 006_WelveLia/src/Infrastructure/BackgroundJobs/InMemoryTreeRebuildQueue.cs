/*
 * Keeps two independent thread-safe FIFO queues of map ids, one analytic and one product. Each
 * queue has a dictionary used as a set, so an id that is already waiting in that queue is not
 * added again. Dequeuing frees the id for another enqueue.
 */
using System.Collections.Concurrent;

namespace WelveLia.Infrastructure.BackgroundJobs;

/// <summary>
/// Tree rebuild queue is no longer used.
/// Tree consistency is maintained by TreeConsistencyValidator.
/// </summary>
[Obsolete("Tree rebuild queue is no longer used. Tree consistency is maintained by TreeConsistencyValidator.")]
public class InMemoryTreeRebuildQueue : ITreeRebuildQueue {
    private readonly ConcurrentQueue<Guid> _analytic = [];
    private readonly ConcurrentQueue<Guid> _product = [];

    /// <summary>
    /// Only the keys matter; the byte value is a placeholder that makes the dictionary act as a
    /// set.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _analyticDedup = [];
    private readonly ConcurrentDictionary<Guid, byte> _productDedup = [];

    public void EnqueueAnalyticRoot(Guid mapId) {
        if (_analyticDedup.TryAdd(mapId, 1)) {
            _analytic.Enqueue(mapId);
        }
    }

    public void EnqueueProductRoot(Guid mapId) {
        if (_productDedup.TryAdd(mapId, 1)) {
            _product.Enqueue(mapId);
        }
    }

    public bool TryDequeueAnalytic(out Guid mapId) {
        if (_analytic.TryDequeue(out mapId)) {
            // Removing the id after dequeue lets a later EnqueueAnalyticRoot queue it again; the
            // product queue follows the same pattern.
            _analyticDedup.TryRemove(mapId, out _);

            return true;
        }

        return false;
    }

    public bool TryDequeueProduct(out Guid mapId) {
        if (_product.TryDequeue(out mapId)) {
            _productDedup.TryRemove(mapId, out _);

            return true;
        }

        return false;
    }
}

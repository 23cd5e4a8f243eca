/*
 * Thread-safe in-memory FIFO of (map, branch) pairs for analytic property rebuilds, in which a
 * pair that is already waiting is not queued twice.
 */
using System.Collections.Concurrent;

namespace WelveLia.Infrastructure.BackgroundJobs;

public class InMemoryPropertyRebuildQueue : IPropertyRebuildQueue {
    private readonly ConcurrentQueue<(Guid mapId, Guid branchId)> _queue = [];
    private readonly ConcurrentDictionary<(Guid, Guid), byte> _dedup = [];

    public void EnqueueAnalytic(Guid mapId, Guid branchId) {
        (Guid, Guid) key = (mapId, branchId);

        // TryAdd fails while the pair is still waiting, so a repeat request made before dequeue is
        // dropped.
        if (_dedup.TryAdd(key, 1)) {
            _queue.Enqueue(key);
        }
    }

    public bool TryDequeueAnalytic(out Guid mapId, out Guid branchId) {
        if (_queue.TryDequeue(out (Guid mId, Guid bId) item)) {
            // Removing the key after dequeue lets the same pair be queued again.
            _dedup.TryRemove((item.mId, item.bId), out _);

            mapId = item.mId;
            branchId = item.bId;

            return true;
        }

        mapId = Guid.Empty;
        branchId = Guid.Empty;

        return false;
    }
}

using System.Collections.Concurrent;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Serializes mutating map commands per branch to prevent concurrent modifications.
/// Key is (MapId, BranchId) — different branches of the same map can run in parallel.
/// </summary>
public sealed class MapCommandSerializer : IDisposable
{
    private readonly ConcurrentDictionary<(Guid MapId, Guid BranchId), SemaphoreSlim> _locks = new();

    public async Task<T> ExecuteAsync<T>(Guid mapId, Guid branchId, Func<Task<T>> action, CancellationToken ct)
    {
        // One single-permit semaphore per (map, branch) key, so actions on the same branch run one
        // at a time. GetOrAdd keeps concurrent first callers for a key on a single instance.
        var semaphore = _locks.GetOrAdd((mapId, branchId), _ => new SemaphoreSlim(1, 1));
        // Waiting happens before the try. If cancellation fires while waiting, no permit was
        // taken, so the finally block must not release one.
        await semaphore.WaitAsync(ct);
        try
        {
            return await action();
        }
        finally
        {
            // Releasing in finally keeps a throwing or cancelled action from leaving the branch
            // locked for every later command.
            semaphore.Release();
        }
    }

    /// <summary>
    /// Removes semaphores that are currently unused (not held).
    /// Safe to call periodically from <see cref="MapCommandSerializerCleanupService"/>.
    /// </summary>
    public int Cleanup()
    {
        var removed = 0;
        foreach (var kvp in _locks)
        {
            // Only remove when nobody holds the lock and nobody is waiting.
            // CurrentCount == 1 means the semaphore is free (all permits available).
            if (kvp.Value.CurrentCount == 1 && _locks.TryRemove(kvp.Key, out var s))
            {
                removed++;
            }
        }

        return removed;
    }

    public void Dispose()
    {
        foreach (var kvp in _locks)
        {
            kvp.Value.Dispose();
        }

        _locks.Clear();
    }
}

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
        // A semaphore removed by Cleanup before the wait is dropped and a current one is taken.
        SemaphoreSlim semaphore;
        while (true)
        {
            semaphore = _locks.GetOrAdd((mapId, branchId), _ => new SemaphoreSlim(1, 1));
            // Waiting happens before the try. If cancellation fires while waiting, no permit was
            // taken, so the finally block must not release one.
            await semaphore.WaitAsync(ct);
            if (_locks.TryGetValue((mapId, branchId), out var current) && ReferenceEquals(current, semaphore))
            {
                break;
            }

            semaphore.Release();
        }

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
            // Only remove when nobody holds the lock. The permit is held while removing, so a
            // caller that acquires it afterwards sees the entry is gone and takes a new one.
            if (kvp.Value.Wait(0))
            {
                if (_locks.TryRemove(kvp))
                {
                    removed++;
                }

                kvp.Value.Release();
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

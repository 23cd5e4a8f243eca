/*
 * Holds per-key semaphores, shared as a singleton across cache service instances.
 */
using System.Collections.Concurrent;

namespace WelveLia.Infrastructure.Caching;

public class CacheSyncService
{
    public readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new();
}

/*
 * Holds discovery contexts in process memory by Id, each with an expiry of save time plus a TTL
 * (two hours unless the constructor gets another). Both Save and Get sweep out expired entries, so
 * stale contexts are dropped without any background timer.
 */
using System.Collections.Concurrent;

namespace WelveLia.AI.Services.Discovery;

public sealed class InMemoryDiscoveryContextStore : IDiscoveryContextStore
{
    private readonly ConcurrentDictionary<Guid, (DiscoveryContext Context, DateTime Expires)> _store = new();
    private readonly TimeSpan _ttl;

    public InMemoryDiscoveryContextStore(TimeSpan? ttl = null)
    {
        _ttl = ttl ?? TimeSpan.FromHours(2);
    }

    public void Save(DiscoveryContext context)
    {
        // Saving an existing Id overwrites it and restarts its TTL.
        _store[context.Id] = (context, DateTime.UtcNow + _ttl);
        CleanupExpired();
    }

    public DiscoveryContext? Get(Guid contextId)
    {
        CleanupExpired();
        if (!_store.TryGetValue(contextId, out var item)) return null;
        // Checked again because the entry can expire between the sweep and this read.
        if (DateTime.UtcNow > item.Expires)
        {
            _store.TryRemove(contextId, out _);
            return null;
        }
        return item.Context;
    }

    private void CleanupExpired()
    {
        var now = DateTime.UtcNow;
        foreach (var kv in _store)
        {
            if (now > kv.Value.Expires) _store.TryRemove(kv.Key, out _);
        }
    }
}

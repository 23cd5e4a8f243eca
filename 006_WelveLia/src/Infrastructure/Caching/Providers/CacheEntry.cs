/*
 * Implements ICacheEntry as a plain holder for a key, a value and MemoryCacheEntryOptions. Dispose
 * does nothing, and the expiration, priority and size properties are kept separately from Options.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;

namespace WelveLia.Infrastructure.Caching.Providers;

public class CacheEntry : ICacheEntry
{
    public void Dispose()
    {
    }
    
    public CacheEntry(string key, object value, MemoryCacheEntryOptions options)
    {
        Key = key;
        Value = value;
        Options = options;
    }

    public MemoryCacheEntryOptions Options { get; set; }
    public DateTimeOffset? AbsoluteExpiration { get; set; }
    public TimeSpan? AbsoluteExpirationRelativeToNow { get; set; }
    /// <summary>
    /// ExpirationTokens and PostEvictionCallbacks have no setter or initializer, so both read as
    /// null.
    /// </summary>
    public IList<IChangeToken> ExpirationTokens { get; }
    public object Key { get; }
    public IList<PostEvictionCallbackRegistration> PostEvictionCallbacks { get; }
    public CacheItemPriority Priority { get; set; }
    public long? Size { get; set; }
    public TimeSpan? SlidingExpiration { get; set; }
    public object Value { get; set; }
}

using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace WelveLia.AI.Services.Intelligence;

// Bounded-concurrency guard for DFG replay streams.
//
//   * per-user concurrent replay-stream cap: 2
//
// Counters are kept in memory, per instance.
//
// A slot is released when the lease returned by TryAcquireStream is disposed.
public sealed class DfgReplayRateLimiter
{
    private readonly ILogger<DfgReplayRateLimiter> _logger;
    private readonly ConcurrentDictionary<string, int> _counters = new(StringComparer.Ordinal);

    public const int MaxPerUser = 2;

    public DfgReplayRateLimiter(ILogger<DfgReplayRateLimiter> logger)
    {
        _logger = logger;
    }

    // Try to acquire a stream slot for the user. Returns null if the
    // user is at the cap. The returned IDisposable releases
    // the slot when Dispose() is called.
    public IDisposable? TryAcquireStream(string userId)
    {
        var userKey = BuildUserKey(userId);

        // Increment before checking, so racing callers cannot both pass on one count. With two
        // slots held, a third caller sees 3 and is refused.
        var userCount = _counters.AddOrUpdate(userKey, 1, (_, current) => current + 1);
        if (userCount > MaxPerUser)
        {
            // Undo the refused increment, taking 3 back to 2.
            Decrement(userKey);
            _logger.LogWarning(
                "Replay stream user limit exceeded for user={UserId} (limit={Limit})",
                userId, MaxPerUser);
            return null;
        }

        return new StreamLease(this, userKey);
    }

    internal int GetActiveCount(string key)
    {
        // Expects the prefixed "user:" key.
        return _counters.TryGetValue(key, out var v) ? v : 0;
    }

    private void Decrement(string key)
    {
        // A missing key is added at 0, and counts never drop below 0.
        _counters.AddOrUpdate(
            key,
            addValue: 0,
            updateValueFactory: (_, current) => Math.Max(0, current - 1));
    }

    private static string BuildUserKey(string userId)
        => $"user:{userId}";

    private sealed class StreamLease : IDisposable
    {
        private readonly DfgReplayRateLimiter _owner;
        private readonly string _userKey;
        private int _disposed;

        public StreamLease(DfgReplayRateLimiter owner, string userKey)
        {
            _owner = owner;
            _userKey = userKey;
        }

        public void Dispose()
        {
            // Exchange lets Dispose release the slot only once, even when called repeatedly or
            // concurrently.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _owner.Decrement(_userKey);
        }
    }
}

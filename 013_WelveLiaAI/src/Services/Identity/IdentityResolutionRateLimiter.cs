/*
 * Limits each user to five identity self-claims per rolling day, keeping one sliding-window
 * limiter per user in a concurrent map keyed by "claim:" plus the user id. TryAcquireClaim creates
 * or refreshes the entry and takes one permit without waiting, logging a warning when refused. An
 * hourly timer removes and disposes entries idle for longer than a day. Dispose stops the timer
 * and disposes every remaining limiter.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Threading.RateLimiting;

namespace WelveLia.AI.Services.Identity;

public sealed class IdentityResolutionRateLimiter : IDisposable
{
    public const int ClaimPermitLimit = 5;
    private static readonly TimeSpan Window = TimeSpan.FromDays(1);
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromHours(1);
    /// <summary>
    /// Twenty-four segments over one day gives hour-long segments, so a permit used in one hour
    /// comes back only when that segment slides out, about 24 hours later.
    /// </summary>
    private const int SegmentsPerWindow = 24;
    private readonly ILogger<IdentityResolutionRateLimiter> _logger;
    private readonly ConcurrentDictionary<string, (SlidingWindowRateLimiter Limiter, DateTime LastUsed)> _limiters = new();
    private readonly Timer _cleanupTimer;

    public IdentityResolutionRateLimiter(ILogger<IdentityResolutionRateLimiter> logger)
    {
        _logger = logger;
        _cleanupTimer = new Timer(CleanupInactiveLimiters, null, CleanupInterval, CleanupInterval);
    }

    public bool TryAcquireClaim(Guid userId)
    {
        var key = $"claim:{userId}";
        // LastUsed is stamped on every call, refused ones included, so repeated attempts keep the
        // entry from being cleaned up.
        var entry = _limiters.AddOrUpdate(
            key,
            _ => (CreateLimiter(), DateTime.UtcNow),
            (_, existing) => (existing.Limiter, DateTime.UtcNow));

        using var lease = entry.Limiter.AttemptAcquire(1);
        if (lease.IsAcquired)
        {
            return true;
        }

        _logger.LogWarning("Self-claim rate limit превышен для User={UserId} (max {Limit}/день)", userId, ClaimPermitLimit);
        return false;
    }

    private static SlidingWindowRateLimiter CreateLimiter()
    {
        // A queue limit of zero means an over-limit request is refused at once instead of waiting
        // for a permit.
        return new SlidingWindowRateLimiter(new SlidingWindowRateLimiterOptions
        {
            PermitLimit = ClaimPermitLimit,
            Window = Window,
            SegmentsPerWindow = SegmentsPerWindow,
            QueueLimit = 0,
            AutoReplenishment = true
        });
    }

    private void CleanupInactiveLimiters(object? state)
    {
        // Entries idle for more than one full window are removed and disposed. A later claim from the
        // same user creates a fresh limiter with the full 5 permits.
        var cutoff = DateTime.UtcNow - Window;
        foreach (var key in _limiters.Keys.ToList())
        {
            // TryRemove with a key/value pair removes the entry only if it still equals the value
            // just read. A concurrent claim that refreshed LastUsed makes the removal fail, and
            // that entry is kept.
            if (_limiters.TryGetValue(key, out var entry) && entry.LastUsed < cutoff && _limiters.TryRemove(KeyValuePair.Create(key, entry)))
            {
                entry.Limiter.Dispose();
            }
        }
    }

    public void Dispose()
    {
        _cleanupTimer.Dispose();
        foreach (var limiter in _limiters.Values)
        {
            limiter.Limiter.Dispose();
        }

        _limiters.Clear();
    }
}

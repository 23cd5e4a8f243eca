/*
 * Limits each user to 20 Intelligence chat requests per sliding one-minute window. Every user id
 * gets its own SlidingWindowRateLimiter in a concurrent dictionary, keyed "user:" plus the id,
 * with a last-used time refreshed on each call. A timer running every 10 minutes disposes limiters
 * idle longer than that. Dispose stops the timer and releases the remaining limiters.
 */
using System.Threading.RateLimiting;
using Microsoft.Extensions.Logging;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>
/// Per-user rate limiter для Intelligence chat — лимит 20 запросов/мин.
/// Scope: только user-level.
/// </summary>
public sealed class IntelligenceRateLimiter : IDisposable
{
    public const int UserPermitLimit = 20;
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Four segments make each segment 15 seconds long, and permits used in a segment return once
    /// it slides out of the one-minute window.
    /// </summary>
    private const int SegmentsPerWindow = 4;
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromMinutes(10);

    private readonly ILogger<IntelligenceRateLimiter> _logger;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (SlidingWindowRateLimiter Limiter, DateTime LastUsed)> _limiters = new();
    private readonly Timer _cleanupTimer;

    public IntelligenceRateLimiter(ILogger<IntelligenceRateLimiter> logger)
    {
        _logger = logger;
        _cleanupTimer = new Timer(CleanupInactiveLimiters, null, CleanupInterval, CleanupInterval);
    }

    /// <summary>Throws when the user's per-minute budget of billable LLM calls is spent.</summary>
    public void CheckGeminiBillingCircuit(string userId)
    {
        // A successful check consumes a permit exactly as TryAcquire does.
        if (!TryAcquire(userId))
            throw new InvalidOperationException($"Rate limit exceeded for user {userId}");
    }

    public bool TryAcquire(string userId)
    {
        var userKey = $"user:{userId}";
        // AddOrUpdate creates the limiter on first use and otherwise keeps it, only stamping the
        // current time, which keeps an active user's entry away from cleanup.
        var userEntry = _limiters.AddOrUpdate(
            userKey,
            _ => (CreateLimiter(UserPermitLimit), DateTime.UtcNow),
            (_, existing) => (existing.Limiter, DateTime.UtcNow));

        // With a queue limit of zero, an exhausted window fails at once instead of waiting.
        // Disposing the lease does not give the permit back.
        using var userLease = userEntry.Limiter.AttemptAcquire(1);
        if (!userLease.IsAcquired)
        {
            _logger.LogWarning(
                "Rate limit exceeded for user {UserId} (limit: {Limit}/min)",
                userId,
                UserPermitLimit);
            return false;
        }

        return true;
    }

    private static SlidingWindowRateLimiter CreateLimiter(int permitLimit)
    {
        return new SlidingWindowRateLimiter(new SlidingWindowRateLimiterOptions
        {
            PermitLimit = permitLimit,
            Window = Window,
            SegmentsPerWindow = SegmentsPerWindow,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
            QueueLimit = 0,
            AutoReplenishment = true
        });
    }

    private void CleanupInactiveLimiters(object? state)
    {
        var keysToRemove = new List<string>();
        var threshold = DateTime.UtcNow - CleanupInterval;

        foreach (var (key, (_, lastUsed)) in _limiters)
        {
            if (lastUsed < threshold)
            {
                keysToRemove.Add(key);
            }
        }

        foreach (var key in keysToRemove)
        {
            // Re-checks the timestamp and removes only the exact pair seen, so a limiter used
            // between the scan and the removal stays in place and is not disposed.
            if (_limiters.TryGetValue(key, out var removed)
                && removed.LastUsed < threshold
                && _limiters.TryRemove(KeyValuePair.Create(key, removed)))
            {
                removed.Limiter.Dispose();
            }
        }

        if (keysToRemove.Count > 0)
        {
            _logger.LogDebug("Cleaned up {Count} inactive rate limiters", keysToRemove.Count);
        }
    }

    public void Dispose()
    {
        _cleanupTimer.Dispose();
        foreach (var (limiter, _) in _limiters.Values)
        {
            limiter.Dispose();
        }

        _limiters.Clear();
    }
}

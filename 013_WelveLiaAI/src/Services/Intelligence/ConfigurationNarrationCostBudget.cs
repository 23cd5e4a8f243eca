/*
 * Approves or refuses narration token requests against a daily limit. The running total is kept in
 * the memory cache under a key for the current UTC date, and that key expires at the next UTC
 * midnight, so each day starts from zero.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>Daily token budgeting for narration, tracked per UTC day.</summary>
public sealed class ConfigurationNarrationCostBudget : INarrationCostBudget
{
    private readonly IConfiguration _configuration;
    private readonly IMemoryCache _cache;
    private readonly ILogger<ConfigurationNarrationCostBudget> _logger;
    private const int DefaultTokensPerDay = 100_000;

    public ConfigurationNarrationCostBudget(
        IConfiguration configuration,
        IMemoryCache cache,
        ILogger<ConfigurationNarrationCostBudget> logger)
    {
        _configuration = configuration;
        _cache = cache;
        _logger = logger;
    }

    public Task<bool> TryConsumeAsync(int tokens, CancellationToken ct)
    {
        // The limit is read from NarrationBudget:TokensPerDay on every call and falls back to
        // 100,000.
        var limit = _configuration.GetValue("NarrationBudget:TokensPerDay", DefaultTokensPerDay);
        var today = DateTime.UtcNow.Date;
        var key = $"narration-budget:{today:yyyy-MM-dd}";
        var used = _cache.GetOrCreate(key, entry =>
        {
            entry.AbsoluteExpiration = today.AddDays(1);
            return 0;
        });

        // Example: with a limit of 100,000, 99,000 used and a request for 2,000, the total would
        // be 101,000, so the request is refused and nothing is recorded.
        if (used + tokens > limit)
        {
            _logger.LogWarning(
                "Narration token budget exhausted: used {Used}, requested {Requested}, limit {Limit}",
                used,
                tokens,
                limit);
            return Task.FromResult(false);
        }

        // Only granted requests raise the stored total.
        _cache.Set(key, used + tokens, (DateTimeOffset)today.AddDays(1));
        return Task.FromResult(true);
    }
}

/*
 * Decides whether an access token should be blocked for inactivity, using a cached last-activity
 * time and falling back to the token's stored entry date. The three settings are loaded lazily in
 * a new service scope on the first read of any of the three properties, then kept in fields.
 * BlockTokenIfUserNotActive resolves the cache and database context from its own scope per call.
 * When last activity plus InactivityTime is before now, it marks the token row blocked and evicts
 * the cache entry; otherwise it may slide the activity time forward.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Application.Common.Caching;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Shared.Interfaces.Services;

namespace WelveLia.Services.Core.Audit;

public class TokenLifetimeService
{
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly IDateTimeProvider _timeProvider;

    /// <summary>
    /// Minutes. Getters trigger loading, while setters write atomically through Interlocked.
    /// </summary>
    private int _inactivityTime;
    private int _tokenLifeTime;
    /// <summary>
    /// Holds 1 or 0, mapped from the boolean refresh-token setting.
    /// </summary>
    private int _enabledRefreshToken;
    private bool _initialized;

    public int InactivityTime
    {
        get
        {
            InitializeSettings();

            return _inactivityTime;
        }
        set => Interlocked.Exchange(ref _inactivityTime, value);
    }

    public int TokenLifeTime
    {
        get
        {
            InitializeSettings();

            return _tokenLifeTime;
        }
        set => Interlocked.Exchange(ref _tokenLifeTime, value);
    }

    public int EnabledRefreshToken
    {
        get
        {
            InitializeSettings();

            return _enabledRefreshToken;
        }
        set => Interlocked.Exchange(ref _enabledRefreshToken, value);
    }

    /// <summary>
    /// Loads all three values together from scoped services, since this class keeps only a scope
    /// factory; the property setters are used so writes stay atomic.
    /// </summary>
    private void InitializeSettings()
    {
        if (!_initialized)
        {
            using var scopedProvider = _serviceScopeFactory.CreateScope();

            var timeSpanSettings = scopedProvider.ServiceProvider.GetService<ITokenLifetimeSettingValueExtension>();

            InactivityTime = timeSpanSettings.GetTokenLifetimeSettingValue("InactivityTime", CancellationToken.None).GetSynchronousResult();
            TokenLifeTime = timeSpanSettings.GetTokenLifetimeSettingValue("TokenLifeTime", CancellationToken.None).GetSynchronousResult();
            EnabledRefreshToken = scopedProvider.ServiceProvider.GetService<ISettingsService>().GetRefreshTokenEnabled("EnabledRefreshToken", CancellationToken.None).GetSynchronousResult() ? 1 : 0;

            // Set only after all three loads, so a load that throws leaves the flag false and the
            // next getter retries.
            _initialized = true;
        }
    }

    public TokenLifetimeService(IServiceScopeFactory serviceScopeFactory, IDateTimeProvider timeProvider)
    {
        _serviceScopeFactory = serviceScopeFactory;
        _timeProvider = timeProvider;
    }

    public async Task BlockTokenIfUserNotActive(string token, bool shouldExtendTokenLifeTime)
    {
        var currentDateTime = _timeProvider.UtcNow;

        // Cache entries outlive the inactivity window; for example, InactivityTime 15 and
        // TokenLifeTime 60 give 75 minutes, and Duration keeps the span non-negative.
        var cachePersistenceStateTime = TimeSpan.FromMinutes(InactivityTime + TokenLifeTime).Duration();

        using var scope = _serviceScopeFactory.CreateScope();

        var _memoryCache = scope.ServiceProvider.GetRequiredService<ICacheService>();
        if (!_memoryCache.TryGetValue(token, out DateTime entryDate))
        {
            var dbContext = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();

            var userToken = await dbContext.UserTokens.FirstOrDefaultAsync(p => p.AccessToken == token);

            // Unknown or already blocked tokens are left alone and never cached.
            if (userToken is null || userToken.IsBlocked)
            {
                return;
            }

            entryDate = userToken.EntryDate;

            // Seeds the cache with the stored entry date rather than now, so idleness counts from
            // that time.
            _memoryCache.Set(token, userToken.EntryDate, cachePersistenceStateTime);
        }

        // For example, entry 10:00, InactivityTime 15 and now 10:16 give 10:15 < 10:16, so the
        // token is blocked.
        var isBlock = entryDate.AddMinutes(InactivityTime) < currentDateTime;

        if (isBlock)
        {
            var dbContext = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();

            // Loaded again because on a cache hit no entity has been read yet.
            var userToken = await dbContext.UserTokens.FirstOrDefaultAsync(p => p.AccessToken == token);

            if (userToken is not null && !userToken.IsBlocked)
            {
                userToken.IsBlocked = true;

                await dbContext.SaveChangesAsync();
            }

            // After eviction, the next call reads the blocked row and returns early.
            await _memoryCache.RemoveAsync(token);
        }
        else
        {
            if (shouldExtendTokenLifeTime)
            {
                // Sliding expiry: each extending call resets last activity to now.
                _memoryCache.Set(token, currentDateTime, cachePersistenceStateTime);
            }
        }
    }
}

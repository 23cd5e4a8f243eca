using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Common.Caching;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Identity.Enums;
using WelveLia.DTOs.Core.Identity;
using WelveLia.Infrastructure.Extensions;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Core.Identity;
using System.Security.Claims;

namespace WelveLia.Services.Core.Auth;

/// <summary>
/// Provides personal access token lookup and cache invalidation.
/// </summary>
internal sealed class PersonalAccessTokenProvider : IPersonalAccessTokenProvider
{
    private ICacheService _cacheService;
    private PSDatabaseContext _dbContext;
    private IPersonalAccessTokenHasher _tokenHasher;
    private UserManager<ApplicationUser> _userManager;
    public PersonalAccessTokenProvider(
        ICacheService cacheService,
        PSDatabaseContext dbContext,
        IPersonalAccessTokenHasher tokenHasher,
        UserManager<ApplicationUser> userManager)
    {
        _cacheService = cacheService;
        _dbContext = dbContext;
        _tokenHasher = tokenHasher;
        _userManager = userManager;
    }

    /// <summary>
    /// Clear the cache entry for the given token.
    /// </summary>
    /// <param name="token">The raw PAT value.</param>
    /// <param name="cancelToken">Cancellation token.</param>
    public Task InvalidateTokenCache(string token, CancellationToken cancelToken)
    {
        // Cache keys are built from the hash, so this must use the same hasher as the lookups or
        // the entries it removes will never match.
        var tokenHash = _tokenHasher.Hash(token);
        return InvalidateCache(tokenHash, cancelToken);
    }

    /// <summary>
    /// Clear the cache entries for the latest token belonging to a user.
    /// </summary>
    /// <param name="userId">The ID of the owner user.</param>
    /// <param name="cancelToken">Cancellation token.</param>
    public async Task InvalidateCacheByUser(Guid userId, CancellationToken cancelToken)
    {
        // Only the newest active token (highest CreationDate) is looked up, so cache entries for
        // the user's other active tokens stay in place.
        var tokenHash = await GetUserTokenQuery(userId)
            .Select(pat => pat.TokenHash)
            .FirstOrDefaultAsync(cancelToken);
        // A user with no active token has nothing cached to clear.
        if (tokenHash is not null)
        {
            await InvalidateCache(tokenHash, cancelToken);
        }
    }

    /// <summary>
    /// Get the claims for the provided PAT token.
    /// </summary>
    /// <param name="token">The raw PAT value.</param>
    /// <param name="cancelToken">Cancellation token.</param>
    public Task<IEnumerable<Claim>> GetTokenClaims(string token, CancellationToken cancelToken)
    {
        var tokenHash = _tokenHasher.Hash(token);
        // Claims are cached under their own key. On a miss, GetClaimsByToken calls GetToken, which
        // can also fill the token entry, so InvalidateCache must remove both keys.
        return _cacheService.GetOrCreateAsync(
            GetClaimsCacheKey(tokenHash),
            () => GetClaimsByToken(token, cancelToken),
            cancellationToken: cancelToken);
    }

    /// <summary>
    /// Get the stored token data for the provided token.
    /// </summary>
    /// <param name="token">The raw PAT value.</param>
    /// <param name="cancelToken">Cancellation token.</param>
    public Task<PersonalAccessTokenDto?> GetToken(string token, CancellationToken cancelToken)
    {
        var tokenHash = _tokenHasher.Hash(token);
        return _cacheService.GetOrCreateAsync(
            GetTokenCacheKey(tokenHash),
            () =>
            {
                // Only active tokens match, so an unknown hash and a revoked token both give null.
                var query = _dbContext.PersonalAccessTokens
                    .AsNoTracking()
                    .Where(pat => pat.Status == PersonalAccessTokenStatus.Active)
                    .Where(pat => pat.TokenHash == tokenHash);
                // SingleOrDefaultAsync throws if two active rows share the hash. The inner join
                // with Users drops any token whose CreatorId matches no user, which also gives
                // null.
                return ProjectToDto(query)
                    .SingleOrDefaultAsync(cancelToken);
            },
            cancellationToken: cancelToken);
    }

    /// <summary>
    /// Get the latest token for the given user.
    /// </summary>
    /// <param name="userId">The owner user ID.</param>
    /// <param name="cancelToken">Cancellation token.</param>
    public Task<PersonalAccessTokenDto?> GetUserToken(Guid userId, CancellationToken cancelToken)
    {
        // Newest active token first; null when the user has none.
        var query = GetUserTokenQuery(userId);
        return ProjectToDto(query)
            .FirstOrDefaultAsync(cancelToken);
    }

    /// <summary>
    /// Get the cache key for the token entry.
    /// </summary>
    private static string GetTokenCacheKey(string tokenHash)
        => $"pat/{tokenHash}";

    /// <summary>
    /// Get the cache key for the claims entry.
    /// </summary>
    private static string GetClaimsCacheKey(string tokenHash)
        => $"pat/{tokenHash}/claims";

    /// <summary>
    /// Build a query for active tokens owned by the user.
    /// </summary>
    private IQueryable<PersonalAccessToken> GetUserTokenQuery(Guid userId)
        => _dbContext.PersonalAccessTokens
            .AsNoTracking()
            .Where(pat => pat.Status == PersonalAccessTokenStatus.Active)
            .Where(pat => pat.UserId == userId.ToString())
            .OrderByDescending(pat => pat.CreationDate);

    /// <summary>
    /// Project token entities to DTOs with creator names.
    /// </summary>
    private IQueryable<PersonalAccessTokenDto> ProjectToDto(IQueryable<PersonalAccessToken> query)
        => query.Join(
            _dbContext.Users,
            pat => pat.CreatorId,
            creator => creator.Id,
            (pat, creator) => new PersonalAccessTokenDto
            {
                UserId = pat.UserId,
                Status = pat.Status,
                CreatorId = creator.Id,
                CreationDate = pat.CreationDate,
                CreatorName = creator.DisplayName,
                ExpirationDate = pat.ExpirationDate,
            });

    /// <summary>
    /// Load user claims for a valid token.
    /// </summary>
    private async Task<IEnumerable<Claim>> GetClaimsByToken(string token, CancellationToken cancelToken)
    {
        // Goes through the cached GetToken, so claims are only built for active tokens. Expiration
        // is not checked here.
        var tokenData = await GetToken(token, cancelToken);
        if (tokenData is null)
        {
            // An empty set, not null, is returned for an unknown or inactive token.
            return Array.Empty<Claim>();
        }

        // UserId is stored as a string, so it goes to FindByIdAsync unchanged.
        var tokenUser = await _userManager.FindByIdAsync(tokenData.UserId);
        if (tokenUser is null)
        {
            return Array.Empty<Claim>();
        }

        var roles = await _userManager.GetRolesAsync(tokenUser);
        // ToList materialises the claims, so a list is cached rather than a deferred query that
        // would run again on every read.
        return tokenUser.ToClaims(roles).ToList();
    }

    /// <summary>
    /// Invalidate both cache entries for the token.
    /// </summary>
    private Task InvalidateCache(string tokenHash, CancellationToken cancelToken)
        => Task.WhenAll(
            _cacheService.RemoveAsync(GetClaimsCacheKey(tokenHash), cancelToken),
            _cacheService.RemoveAsync(GetTokenCacheKey(tokenHash), cancelToken));
}

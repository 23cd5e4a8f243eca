/*
 * Reads personal access tokens by token string or by user id, either as DTOs or as claims, and
 * drops cached entries for a single token or for all of a user's tokens.
 */
using System.Security.Claims;
using WelveLia.DTOs.Core.Identity;

namespace WelveLia.Services.Interfaces.Core.Identity;

public interface IPersonalAccessTokenProvider
{
    Task InvalidateTokenCache(string token, CancellationToken cancelToken);
    Task InvalidateCacheByUser(Guid userId, CancellationToken cancelToken);
    Task<IEnumerable<Claim>> GetTokenClaims(string token, CancellationToken cancelToken);
    Task<PersonalAccessTokenDto> GetToken(string token, CancellationToken cancelToken);
    Task<PersonalAccessTokenDto> GetUserToken(Guid userId, CancellationToken cancelToken);
}

/*
 * Stores access and refresh token pairs for each user along with their authentication type. It
 * also blocks or checks a user's active tokens, finds a token or its blocked state by refresh
 * value, and clears tokens and the scheduled jobs for expired ones. The refresh-token lookup may
 * return null.
 */
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Identity.Enums;

namespace WelveLia.Services.Interfaces.Core.Identity;

public interface IUserTokenService
{
    Task AddNewUserTokenAsync(string userId, string accessToken, string refreshToken, AuthenticationType authenticationType, CancellationToken cancellationToken = default);
    Task ClearUserTokensAsync(CancellationToken cancellationToken = default);
    Task BlockActiveTokensAsync(string userId, CancellationToken cancellationToken = default);
    Task<bool> HasActiveTokensAsync(string userId, CancellationToken cancellationToken = default);
    Task ClearScheduledJobsWithExpiredTokensAsync(CancellationToken cancellationToken = default);
    Task<bool> IsRefreshTokenBlockedAsync(string refreshToken, CancellationToken cancellationToken);
    Task<UserToken?> GetUserTokenByRefreshToken(string refreshToken, CancellationToken cancellationToken = default);
}

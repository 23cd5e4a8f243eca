/*
 * Creates a user's personal access token with a creator and an expiry, and revokes tokens by
 * value, by user, or once they have expired.
 */
namespace WelveLia.Services.Interfaces.Core.Identity;

public interface IPersonalAccessTokenManager
{
    Task<string> CreateToken(Guid userId, Guid creatorId, DateTime expirationDate, CancellationToken cancelToken);
    Task RevokeToken(string token, CancellationToken cancelToken);
    Task RevokeUserToken(Guid userId, CancellationToken cancelToken);
    Task RevokeExpiredTokens(CancellationToken cancelToken);
}

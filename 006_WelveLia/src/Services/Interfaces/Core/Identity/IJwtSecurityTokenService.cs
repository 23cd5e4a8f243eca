using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Identity.Enums;
using WelveLia.Infrastructure.Identity;
using WelveLia.SerializationTypes.Responses;

namespace WelveLia.Services.Interfaces.Core.Identity;

/// <summary>
/// GetNewAccessAndRefreshTokensAsync returns the encoded refresh token first and the access token
/// second. Both are plain strings, so a swapped deconstruction still compiles.
/// WriteJwtTokenResponseAsync expects the refresh token already encoded. GetUserClaimsFromToken is
/// the only synchronous member.
/// </summary>
public interface IJwtSecurityTokenService
{
    /// <summary>
    /// Generates a JWT token for the specified expiration date.
    /// </summary>
    /// <param name="expires">Token expiration time.</param>
    /// <param name="report">True if the token is necessary for the report.</param>
    /// <returns>JWT token string.</returns>
    Task<string> GetTicketAsync(DateTime expires, bool report = false);

    /// <summary>
    /// Generates a JWT refresh token for a user.
    /// </summary>
    /// <param name="user">The authenticated user.</param>
    /// <param name="cancellationToken">CancellationToken</param>
    /// <returns>A new JWT refresh token.</returns>
    Task<JwtSecurityToken> GetJwtRefreshToken(ApplicationUser user, CancellationToken cancellationToken);

    /// <summary>
    /// Parse user credentials and returns Claims identity.
    /// </summary>
    /// <param name="jwtToken"> token for user.</param>
    /// <returns>Claims identity.</returns>
    ClaimsPrincipal GetUserClaimsFromToken(string jwtToken);

    /// <summary>
    /// Writes a JWT response object to the HTTP response with the access and refresh tokens.
    /// </summary>
    /// <param name="user">The authenticated user.</param>
    /// <param name="encodedRefreshToken">The encoded refresh token.</param>
    /// <param name="authenticationType">User is authorized or anonymous.</param>
    /// <param name="token">Cancellation token.</param>
    /// <returns>The UserLoginResponse object containing the tokens.</returns>
    Task<UserLoginResponse> WriteJwtTokenResponseAsync(ApplicationUser user, string encodedRefreshToken, AuthenticationType authenticationType, CancellationToken token = default);

    /// <summary>
    /// Creates and writes fresh access and refresh JWT tokens.
    /// </summary>
    Task<(string accessToken, string refreshToken)> GetNewAccessAndRefreshTokensAsync(ApplicationUser user, AuthenticationType authType, CancellationToken cancellationToken = default);
}

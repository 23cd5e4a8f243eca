/*
 * OpenID Connect operations tied to a connector id. It starts authorization, turns the returned
 * code and state into user data, ends a named user's session and checks a connection URL.
 */
using WelveLia.Application.DTOs.Core.Identity.Users;
using WelveLia.DTOs.Core.Identity.OpenId;

namespace WelveLia.Infrastructure.Auth;

public interface IOpenIdProvider
{
    Task<OpenIdAuthResult> AuthorizeAsync(int connectorId, CancellationToken cancellationToken = default);

    Task<OpenIdUserDataDTO> AuthenticateAsync(string code, string state, int connectorId, CancellationToken cancellationToken = default);

    Task EndSessionAsync(string username, CancellationToken token = default);

    Task<ConnectionCheckResult> CheckConnection(string url, CancellationToken token = default);
}

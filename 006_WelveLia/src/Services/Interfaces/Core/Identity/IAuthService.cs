using WelveLia.DTOs.Core.Identity.UserConnector;
using WelveLia.Infrastructure.Identity;
using WelveLia.InputModels;
using WelveLia.SerializationTypes;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Domain.Core.Identity.Enums;
using WelveLia.Shared.Operations;

namespace WelveLia.Services.Interfaces.Core.Identity;

/// <summary>
/// Service for authentication and token issuance.
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// Validates credentials and returns the authenticated identity.
    /// </summary>
    Task<SelbeDexUserIdentity> GetAuthenticatedUserByCredentials(string username, string password);

    /// <summary>
    /// Checks LDAP connection settings.
    /// </summary>
    Task<IOperationResult> CheckLdapConnection(LdapUserConnectorDTO setting, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns active directory users using the provided LDAP connector settings.
    /// </summary>
    Task<OperationResult<CollectionActiveDirectoryImportData>> GetADUsersByConnector(LdapUserConnectorDTO setting, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns active directory users for multiple LDAP connectors concurrently.
    /// </summary>
    Task<IOperationResult<CollectionActiveDirectoryImportData>> GetADUsersByConnectorsAsync(
        IEnumerable<LdapUserConnectorDTO> connectors,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks OpenID connection settings.
    /// </summary>
    Task<IOperationResult> CheckOpenIdConnection(OpenIdUserConnectorDTO openIdUserConnectorDTO);

    /// <summary>
    /// Authenticates a user and issues a JWT refresh token in the response.
    /// </summary>
    Task<(UserLoginResponse, string?)> Login(LoginViewModel model, string authHeader = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Issues new tokens for the given refresh token.
    /// </summary>
    Task<(UserLoginResponse, string?)> Refresh(string refreshToken, CancellationToken cToken = default);

    /// <summary>
    /// Logs out a user and revokes active tokens.
    /// </summary>
    Task Logout(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Authorize by user token
    /// </summary>
    Task<(UserLoginResponse, string?)> AuthorizeAsync(ApplicationUser user, AuthenticationType authenticationType, CancellationToken cancellationToken = default);
}

/*
 * Contract for importing users from external directories: a bulk Active Directory run, plus OpenID
 * and LDAP imports for a single connector that return a user or a wrapped import result.
 */
using WelveLia.Application.DTOs.Core.Identity.Users;
using WelveLia.DTOs.Core.Identity.UserConnector;
using WelveLia.Infrastructure.Identity;
using WelveLia.SerializationTypes;
using WelveLia.Shared.Operations;

namespace WelveLia.Services.Interfaces.Core.Identity;

/// <summary>
/// Service for importing users from external directories.
/// </summary>
public interface IImportUserService
{
    /// <summary>
    /// Performs Active Directory user import using LDAP connector settings.
    /// </summary>
    Task<IOperationResult<ActiveDirectoryImportResultData>> ImportUsersFromActiveDirectory(
        bool includeUsersFromLazyConnectors,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the application user itself, not an operation result, built from OpenID user data
    /// tied to a numeric connector id.
    /// </summary>
    Task<ApplicationUser> ImportOpenIdUserAsync(OpenIdUserDataDTO userData, int connectorId, CancellationToken cancellationToken);
    Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUserAsync(LdapUserConnectorDTO userData, CancellationToken cToken);

    Task<IOperationResult<ActiveDirectoryImportResultData>> ImportLdapUserConcurrentDisabledAsync(
        LdapUserConnectorDTO userData,
        CancellationToken cToken);
}

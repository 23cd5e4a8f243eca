/*
 * LDAP directory access. It reports whether any connector, or any lazy connector, is enabled, and
 * tests one connector's settings. It authenticates users directly, lazily, or by Kerberos user
 * name, and fetches directory users for a set of connectors or for given user names.
 */
using WelveLia.DTOs.Core.Identity.UserConnector;
using WelveLia.SerializationTypes;
using WelveLia.Shared.Operations;

namespace WelveLia.Infrastructure.Auth.Ldap;

public interface ILdapProvider
{
    Task<bool> IsAnyConnectorEnabledAsync(CancellationToken cToken = default);

    Task<bool> IsAnyLazyConnectorEnabledAsync(CancellationToken cToken = default);

    Task<IOperationResult> CheckConnectionAsync(LdapUserConnectorDTO setting, CancellationToken cancelToken = default);

    /// <summary>
    /// userName and password are nullable, so a null value reaches the provider instead of failing
    /// at the call site.
    /// </summary>
    Task<IOperationResult<LdapAuth>> AuthenticateAsync(string? userName, string? password, CancellationToken cToken = default);

    Task<IOperationResult<LdapAuth>> LazyAuthenticateAsync(string? userName, string? password, CancellationToken cancelToken = default);

    /// <summary>
    /// The Kerberos variant takes only a user name and no password.
    /// </summary>
    Task<IOperationResult<LdapAuth>> LazyAuthenticateKerberosUserAsync(string? userName, CancellationToken cancelToken = default);

    /// <summary>
    /// Unlike the other methods, this one returns the concrete OperationResult type and requires a
    /// cancellation token.
    /// </summary>
    Task<OperationResult<CollectionActiveDirectoryImportData>> GetActiveDirectoryUsersAsync(
        IEnumerable<LdapUserConnectorDTO> ldapConnectors,
        CancellationToken cancellationToken);

    Task<IOperationResult<CollectionActiveDirectoryImportData>> GetActiveDirectoryUsersByUserNamesAsync(LdapUserConnectorDTO settings, IEnumerable<string> userNames, CancellationToken cToken = default);
}

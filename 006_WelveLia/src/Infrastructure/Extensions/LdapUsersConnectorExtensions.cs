/*
 * Turns a stored LDAP connector's settings into a live directory connection and its bind
 * credentials. Connect builds a logging LdapConnectionDecorator from the connector's auth type,
 * timeout, SSL and protocol settings and can start TLS. The credential overload then binds it
 * through the Bind extension and returns the connection only when both steps succeed.
 * CreateCredentials reshapes the user's name to suit the directory type and platform before
 * wrapping it in a NetworkCredential. Failures are logged and returned as error results rather
 * than thrown, and a connection that fails after it was created is disposed here.
 */
using System.DirectoryServices.Protocols;
using System.Net;
using Microsoft.Extensions.Logging;
using WelveLia.DTOs.Core.Identity.UserConnector;
using WelveLia.Helpers;
using WelveLia.Shared.Operations;
using AuthType = System.DirectoryServices.Protocols.AuthType;

namespace WelveLia.Infrastructure.Extensions;

public static class LdapUsersConnectorExtensions
{
    public static IOperationResult<LdapConnection> Connect(this LdapUserConnectorDTO ldapConnector, ILogger logger)
    {
        // Declared outside the try so the catch blocks can dispose a connection that was created
        // before a later step failed.
        Infrastructure.Auth.Ldap.LdapConnectionDecorator? ldapConnection = null;
        try
        {
            var ldapDirectoryIdentifier = new LdapDirectoryIdentifier(ldapConnector.Server, ldapConnector.Port);

            // Timeout is read as whole seconds, and referral chasing is turned off, so referrals
            // to other servers are not followed.
            ldapConnection = new Infrastructure.Auth.Ldap.LdapConnectionDecorator(ldapDirectoryIdentifier, ldapConnector, logger)
            {
                AuthType = ldapConnector.GetAuthType(),
                Timeout = TimeSpan.FromSeconds(ldapConnector.Timeout),
                SessionOptions =
                {
                    SecureSocketLayer = ldapConnector.IsSsl,
                    ProtocolVersion = ldapConnector.ProtocolVersion,
                    ReferralChasing = ReferralChasingOptions.None
                }
            };

            // StartTLS talks to the server, so connection failures can already surface here and
            // are caught below, where the connection is disposed.
            if (ldapConnector.IsTls)
                ldapConnection.SessionOptions.StartTransportLayerSecurity(null);

            return OperationResult.Success<Infrastructure.Auth.Ldap.LdapConnectionDecorator>(ldapConnection);
        }
        catch (LdapException exp)
        {
            logger.LogError(exp, "An error occurred when connecting to a ldap catalog. Username: {EUser} Error code: {EErrorCode}. Error message: {EServerErrorMessage}", ldapConnector.User, exp.ErrorCode, exp.Message);
            ldapConnection?.Dispose();
            return OperationResult.Error<LdapConnection>(exp);
        }
        catch (Exception exp)
        {
            logger.LogError(exp, "An error occurred when connecting to a ldap catalog. Username: {EUser} Error message: {EServerErrorMessage}", ldapConnector.User, exp.Message);
            ldapConnection?.Dispose();
            return OperationResult.Error<LdapConnection>(exp);
        }
    }

    public static IOperationResult<LdapConnection> Connect(this LdapUserConnectorDTO ldapConnector, NetworkCredential credentials, ILogger logger)
    {
        var connResult = ldapConnector.Connect(logger);
        // A failed connect has already logged and disposed its connection, so its error result is
        // passed through as is.
        if (connResult.Status == StatusOperation.Exception)
            return connResult;

        // Bind logs its own failure. Only the exception is passed on, and the unbound connection is disposed.
        var bindOperation = connResult.Result.Bind(ldapConnector.BindType, credentials, logger);
        if (bindOperation.Status == StatusOperation.Exception)
        {
            connResult.Result.Dispose();
            return OperationResult.Error<LdapConnection>(bindOperation.Exception!);
        }

        // The bound connection is returned undisposed, and disposing it is left to the caller.
        return connResult;
    }


    /// <summary>
    /// Create NetworkCredential for LDAP connection.
    /// </summary>
    /// <param name="connectSetting">Connection setting.</param>
    /// <param name="userDistinguishedName">Distinguished Name. Ex. OU=Users,DC=example,DC=com or CN=admin,OU=Users,DC=example,DC=com</param>
    /// <param name="userPassword">User password.</param>
    /// <returns></returns>
    public static NetworkCredential CreateCredentials(this LdapUserConnectorDTO connectSetting, string userDistinguishedName, string userPassword)
    {
        var userDistinguishedNameFormatted = FormatCredentials(connectSetting, userDistinguishedName);
        return new NetworkCredential(userDistinguishedNameFormatted, userPassword);
    }


    // Возвращает объект AuthType в зависимости от типа LDAP-аутентификации
    private static AuthType GetAuthType(this LdapUserConnectorDTO ldapConnector) => ldapConnector?.BindType switch
    {
        Infrastructure.Auth.Ldap.LdapAuthTypeEnum.GSSAPI => AuthType.Kerberos,
        _ when ldapConnector?.IsActiveDirectory is true && OperatingSystem.IsWindows() => AuthType.Negotiate,
        _ => AuthType.Basic
    };

    // Форматирует DistinguishedName
    private static string FormatCredentials(LdapUserConnectorDTO connectSetting, string userDistinguishedName)
    {
        var dcStruct = LdapHelper.GetDomainDnStruct(connectSetting.Domain);

        // Non-Active Directory servers take a full DN. A name that lacks the domain's DC
        // components (compared case-insensitively) is handed to FormatForLdap to build one.
        if (!connectSetting.IsActiveDirectory)
        {
            if (!userDistinguishedName.Contains(dcStruct.ToDcString(), StringComparison.OrdinalIgnoreCase))
                return dcStruct.FormatForLdap(userDistinguishedName);
            return userDistinguishedName;
        }

        // Active Directory binds with a plain user name, so a DN is first cut down to its CN
        // value.
        var userName = GetUserNameFromDistinguishedName(userDistinguishedName);
        // On Windows the bare name is returned, which pairs with the Negotiate auth type that
        // GetAuthType picks there.
        if (OperatingSystem.IsWindows())
            return userName;

        // Если указан домен и его нет в формируемой строке, то устанавливаем его
        if (!string.IsNullOrEmpty(connectSetting.Domain) && !userDistinguishedName.Contains("@" + connectSetting.Domain))
            return connectSetting.Domain + "\\" + userName;

        // Reached when no domain is configured or the input already contains @ plus the domain, so
        // a user@domain login passes through unchanged.
        return userName;
    }

    // Возвращает имя пользователя из DN
    private static string GetUserNameFromDistinguishedName(string distinguishedName)
    {
        // Input without CN=, such as a plain login or user@domain, is returned unchanged.
        if (!distinguishedName.Contains("CN="))
            return distinguishedName;

        // Выбираем только имя пользователя из строки.
        var commaIndex = distinguishedName.IndexOf(',');
        // Takes the text after the first three characters up to the first comma. For
        // CN=admin,OU=Users,DC=example,DC=com the comma is at index 8, so Substring(3, 5) gives
        // admin. Without a comma, everything after the first three characters is used.
        return commaIndex != -1 ? distinguishedName.Substring(3, commaIndex - 3) : distinguishedName.Substring(3);
    }
}

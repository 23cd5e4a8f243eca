/*
 * Wraps an LDAP connection so that search requests sent through SendRequest are logged before they
 * are sent. It also stops TLS before the connection is released, when the connector uses TLS.
 */
using System.DirectoryServices.Protocols;
using Microsoft.Extensions.Logging;
using WelveLia.DTOs.Core.Identity.UserConnector;
using WelveLia.Infrastructure.Extensions;


namespace WelveLia.Infrastructure.Auth.Ldap;

internal sealed class LdapConnectionDecorator : LdapConnection
{
    public ILogger Logger { get; }

    public LdapUserConnectorDTO Connector { get; }

    public LdapConnectionDecorator(LdapDirectoryIdentifier identifier, LdapUserConnectorDTO connector, ILogger logger) : base(identifier)
    {
        Logger = logger;
        Connector = connector;
    }

    public override DirectoryResponse SendRequest(DirectoryRequest request)
    {
        // Only search requests are logged; every other request type goes straight to the base
        // connection.
        if (request is SearchRequest searchRequest)
        {
            Logger.LogLdapSearchRequest(searchRequest);
        }

        return base.SendRequest(request);
    }

    protected override void Dispose(bool disposing)
    {
        // A failure to stop TLS is only logged at debug level, so the base disposal in the finally
        // block still runs.
        try
        {
            if (Connector.IsTls)
            {
                SessionOptions.StopTransportLayerSecurity();
            }
        }
        catch (DirectoryException ex)
        {
            Logger.LogDebug(ex, "Stopping transport layer security failed.");
        }
        finally
        {
            base.Dispose(disposing);
        }
    }
}

/*
 * Holds an OpenID connector's URL, client credentials, forced-redirect flag and claim mapping
 * beside the shared connector data.
 */
namespace WelveLia.DTOs.Core.Identity.UserConnector;

public sealed record OpenIdUserConnectorDTO(
    int Id, 
    UserConnectorDTO Connector, 
    string Url, 
    bool UseForceRedirect,
    string ClientId,
    string ClientSecret,
    Dictionary<string, string> ClaimsMapping) : AbstractUserConnectorDTO(Id, Connector);

/*
 * Passes an OpenID connector's client secret to CredentialsService for encryption and decryption.
 * Neither direction catches exceptions, so failures reach the caller.
 */
using WelveLia.Services.Core.AccessRules;

namespace WelveLia.Mappings.Resolvers;

public class OpenIdUserConnectorResolver : IOpenIdUserConnectorResolver
{
    private readonly CredentialsService _credentialsService;
    private readonly ILogger<LdapUserConnectorResolver> _logger;
    
    public OpenIdUserConnectorResolver(CredentialsService credentialsService, ILogger<LdapUserConnectorResolver> logger)
    {
        _credentialsService = credentialsService;
        _logger = logger;
    }

    /// <summary>
    /// Unlike the LDAP resolver, a decryption error here is thrown, not replaced by an empty
    /// string.
    /// </summary>
    public string DecryptPassword(string clientSecret)
    {
        return _credentialsService.DecryptCredential(clientSecret);
    }
    
    public string EncryptPassword(string clientSecret)
    {
        return _credentialsService.EncryptCredential(clientSecret);
    }
}

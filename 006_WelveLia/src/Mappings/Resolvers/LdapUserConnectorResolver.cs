/*
 * Wraps CredentialsService to encrypt and decrypt an LDAP connector's password. Decryption
 * failures are caught, logged and turned into an empty string. Encryption failures are not caught.
 */
using WelveLia.Services.Core.AccessRules;

namespace WelveLia.Mappings.Resolvers;

public class LdapUserConnectorResolver : ILdapUserConnectorResolver
{
    private readonly CredentialsService _credentialsService;
    private readonly ILogger<LdapUserConnectorResolver> _logger;
    
    public LdapUserConnectorResolver(CredentialsService credentialsService, ILogger<LdapUserConnectorResolver> logger)
    {
        _credentialsService = credentialsService;
        _logger = logger;
    }

    /// <summary>
    /// Any exception from DecryptCredential is logged, and the method then falls through to return
    /// string.Empty, so a caller never sees the exception.
    /// </summary>
    public string DecryptPassword(string encryptedPassword)
    {
        try
        {
            return _credentialsService.DecryptCredential(encryptedPassword);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while decrypting password");
        }
        
        return string.Empty;
    }
    
    public string EncryptPassword(string password)
    {
        return _credentialsService.EncryptCredential(password);
    }
}

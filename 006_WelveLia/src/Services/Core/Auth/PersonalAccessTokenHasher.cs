/*
 * Produces the stored form of a personal access token by passing it unchanged to the credentials
 * service's EncryptCredential method, behind the hasher interface.
 */
using WelveLia.Services.Core.AccessRules;
using WelveLia.Services.Interfaces.Core.Identity;

namespace WelveLia.Services.Core.Auth;

internal sealed class PersonalAccessTokenHasher : IPersonalAccessTokenHasher
{
    private CredentialsService _credentialsService;
    public PersonalAccessTokenHasher(CredentialsService credentialsService)
    {
        this._credentialsService = credentialsService;
    }
    public string Hash(string token) => _credentialsService.EncryptCredential(token);
}

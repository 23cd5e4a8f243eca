/*
 * Encrypts and decrypts an OpenID connector's client-secret string.
 */
using WelveLia.DTOs.Core.Identity.UserConnector;

namespace WelveLia.Mappings.Resolvers;

public interface IOpenIdUserConnectorResolver
{
    string DecryptPassword(string clientSecret);

    string EncryptPassword(string clientSecret);
}

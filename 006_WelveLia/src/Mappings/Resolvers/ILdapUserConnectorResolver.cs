/*
 * Encrypts and decrypts LDAP connector password strings, with one method for each direction.
 */
using WelveLia.DTOs.Core.Identity.UserConnector;

namespace WelveLia.Mappings.Resolvers;

public interface ILdapUserConnectorResolver
{
    string DecryptPassword(string encryptedPassword);

    string EncryptPassword(string password);
}

/*
 * Carries an LDAP authentication result: a success flag plus a provider key that is empty by
 * default.
 */
namespace WelveLia.Infrastructure.Auth.Ldap;

public sealed class LdapAuth
{
    public bool Authenticated;
    public string ProviderKey = string.Empty;
}

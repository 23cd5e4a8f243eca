/*
 * Sign-in methods for user accounts, explicitly numbered from zero to five.
 */
namespace WelveLia.Domain.Core.Identity.Enums
{
    public enum AuthenticationType
    {
        LocalCredentials = 0,
        ActiveDirectoryCredentials = 1,
        Negotiate = 2,
        OpenId = 3,
        OAuth2 = 4,
        Saml2 = 5,
    }
}

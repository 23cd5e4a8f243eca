/*
 * Provider label strings, one containing a space, and the Negotiate authentication scheme name,
 * compared as exact text.
 */
namespace WelveLia.Common
{
    public class AuthConstants
    {
        public static class AuthProviders
        {
            public const string ACTIVE_DIRECTORY_PROVIDER = "Active Directory";
            public const string OPEN_ID_PROVIDER = "OpenID";
        }

        public static class AuthSchemes
        {
            public const string NEGOTIATE = "Negotiate";
        }
    }
}

/*
 * Reads the SID attribute from the first LDAP search entry, stores it as the provider key, and
 * marks the result authenticated when that SID is non-empty.
 */
using System.DirectoryServices.Protocols;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Auth.Ldap;

namespace WelveLia.Infrastructure.Extensions;

public static class LdapAuthExtensions
{
    public static void SetProviderKey(this LdapAuth result, SearchResponse response, string objectSidKeyword)
    {
        // With no entries, the result is left exactly as it was.
        if (response.Entries.Count > 0)
        {
            SearchResultEntry entry = response.Entries[0];
            string sid = string.Empty;
            object rawAttribute = entry.Attributes.GetValue(objectSidKeyword);
            // A binary SID is converted to text form; any other value is cast to string as it is.
            if (rawAttribute is byte[] objectSid)
            {
                if (objectSid != null && objectSid.Length > 0)
                {
                    sid = LdapHelper.ConvertByteToStringSid(objectSid);
                }
            }
            else
            {
                sid = (string)rawAttribute;
            }

            result.Authenticated = !string.IsNullOrEmpty(sid);
            result.ProviderKey = sid;
        }
    }
}

/*
 * Prepares values for directory (LDAP / Active Directory) work: it escapes and wraps search filter
 * text, turns a dotted domain name into DC= components, renders a binary SID as text, and walks
 * group parent links into a hierarchy. GetActiveDirectoryData reads a user's claims and external
 * logins to report whether and how the user is tied to the directory. GetDomainDN and
 * GetDomainDnStruct both go through GetDomainList, so both lower-case the input and drop empty
 * labels. The methods keep no shared state.
 */
global using LdapHelper = WelveLia.Helpers.ADHelper; // the LDAP code names ADHelper so
using WelveLia.Infrastructure.Identity;
using WelveLia.SerializationTypes;
using System.Text;
using Microsoft.AspNetCore.Identity;

namespace WelveLia.Helpers;

public static class ADHelper
{
    /// <summary>Escapes a value for an LDAP search filter (RFC 4515): \ * ( ) and NUL.</summary>
    public static string EscapeLdapString(string value)
    {
        // Example: "a*(b)" becomes "a\2a\28b\29", and a null value yields "".
        var sb = new StringBuilder();
        foreach (var c in value ?? "")
            sb.Append(c switch { '\\' => @"\5c", '*' => @"\2a", '(' => @"\28", ')' => @"\29", '\0' => @"\00", _ => c.ToString() });
        return sb.ToString();
    }

    /// <summary>Puts a bare filter in parentheses so it can be joined into (&amp;...); empty stays empty.</summary>
    public static string WrapLdapFilter(string filter) =>
        string.IsNullOrWhiteSpace(filter) || filter.TrimStart().StartsWith('(') ? filter?.Trim() ?? "" : $"({filter.Trim()})";

    /// <summary>
    /// Result of GetActiveDirectoryData. Id, UserName and ParentGroup stay null unless the user
    /// uses the directory and has an "Active Directory" login.
    /// </summary>
    public sealed class ActiveDirectoryData
    {
        public string? Id { get; set; }

        public string? UserName { get; set; }

        public bool UsesActiveDirectory { get; set; }

        public string? ParentGroup { get; set; }

        public List<int> UserGroupIds { get; set; } = [];
    }

    public static async Task<ActiveDirectoryData> GetActiveDirectoryData(ApplicationUser user,
        UserManager<ApplicationUser> _userManager)
    {
        var claimsHelper = new UserClaimsHelper(_userManager, user);

        List<int> userGroupIds = await claimsHelper.GetGroupsClaim();
        bool usesActiveDirectory = await claimsHelper.GetActiveDirectoryAuthClaim();

        var dataToReturn = new ActiveDirectoryData()
        {
            UsesActiveDirectory = usesActiveDirectory
        };

        if (usesActiveDirectory)
        {
            // Id and UserName come from the external login, not the claims. They are the
            // ProviderKey and ProviderDisplayName of the first login whose provider is exactly
            // "Active Directory".
            var logins = await _userManager.GetLoginsAsync(user);

            var adUserLogin =
                logins.FirstOrDefault(f =>
                    f.LoginProvider == "Active Directory");

            var groupHiearchy = await claimsHelper.GetActiveDirectoryGroupHierarchyClaim();

            // Takes the first comma-separated entry, so "Team,Dept,Root" gives "Team". A missing
            // claim leaves it null.
            var parentGroup = groupHiearchy?.Split(",")[0];

            // Without a matching login, UsesActiveDirectory is still true but Id, UserName and
            // ParentGroup remain null.
            if (adUserLogin != null)
            {
                dataToReturn.Id = adUserLogin.ProviderKey;
                dataToReturn.UserName = adUserLogin.ProviderDisplayName;
                dataToReturn.ParentGroup = parentGroup;
            }
        }

        return dataToReturn;
    }

    private static List<string> GetDomainList(string domain)
    {
        // Trim throws on a null domain. Empty labels from leading, trailing or doubled dots are
        // dropped, so ".Corp..com" gives ["corp", "com"].
        domain = domain.Trim().ToLower();

        return domain.Split('.')
            .Where(splittedDomain => !string.IsNullOrWhiteSpace(splittedDomain))
            .ToList();
    }

    public static string GetDomainDN(string domain)
    {
        var resultString = string.Empty;

        // Example: " Corp.Example.COM " gives "DC=corp,DC=example,DC=com". An empty or all-dot
        // domain gives "".
        GetDomainList(domain).ForEach(splittedDomain =>
        {
            if (!string.IsNullOrEmpty(resultString))
            {
                resultString += ",";
            }

            resultString += $"DC={splittedDomain}";
        });

        return resultString;
    }

    /// <summary>
    /// Record to structure the return value of GetDomainDnStruct()
    /// </summary>
    public record DomainDnStruct(string Subdomain, string Domain, string Zone)
    {
        public bool IsEmpty() =>
            string.IsNullOrEmpty(Subdomain) &&
            string.IsNullOrEmpty(Domain) &&
            string.IsNullOrEmpty(Zone);

        public string ToDcString()
        {
            if (!IsEmpty())
            {
                // Empty parts are skipped, so ("", "corp", "com") gives "DC=corp,DC=com". The
                // IsEmpty check makes the all-empty case return "".
                return string.Join(",", new[] { Subdomain, Domain, Zone }
                    .Where(x => !string.IsNullOrEmpty(x))
                    .Select(x => $"DC={x}"));
            }

            return string.Empty;
        }

        public string FormatForAd(string userName) => $"{Domain}\\{userName}";
        /// <summary>
        /// Places the account in the Users container, so Domain "corp" and Zone "com" give
        /// "CN=user,CN=Users,DC=corp,DC=com".
        /// </summary>
        public string FormatForLdap(string userName) => $"CN={userName},CN=Users,{ToDcString()}";
    }

    /// <summary>
    /// Gets the Subdomain, Domain and Zone from a given domain string
    /// i.e. .subdomain.domain.zone split out to return a DomainDnStruct 
    /// </summary>
    /// <param name="domain">.subdomain.domain.zone</param>
    /// <returns>DomainDnStruct with the values split out</returns>
    public static DomainDnStruct GetDomainDnStruct(string domain)
    {
        var splittedDomain = GetDomainList(domain);
        int count = splittedDomain.Count;
        
        // The last label is the zone and the one before it is the domain. With four or more
        // labels, all earlier ones are joined back as the subdomain, so "a.b.corp.example.com"
        // gives Subdomain "a.b.corp", Domain "example", Zone "com". "corp.com" gives an empty
        // Subdomain, and a single label fills only Zone.
        return count switch
        {
            >= 4 => new DomainDnStruct(
                Subdomain: splittedDomain.Take(count - 2).Aggregate((a, b) => $"{a}.{b}"),
                Domain: splittedDomain.Take(count - 1).LastOrDefault()!,
                Zone: splittedDomain.LastOrDefault()!
            ),
            3 => new DomainDnStruct(
                Subdomain: splittedDomain.FirstOrDefault()!,
                Domain: splittedDomain.Take(count - 1).LastOrDefault()!,
                Zone: splittedDomain.LastOrDefault()!
            ),
            2 => new DomainDnStruct(
                Subdomain: string.Empty,
                Domain: splittedDomain.FirstOrDefault()!,
                Zone: splittedDomain.LastOrDefault()!
            ),
            1 => new DomainDnStruct(
                Subdomain: string.Empty,
                Domain: string.Empty,
                Zone: splittedDomain.LastOrDefault()!
            ),
            _ => new DomainDnStruct(
                Subdomain: string.Empty,
                Domain: string.Empty,
                Zone: string.Empty
            )
        };
    }

    /// <summary>
    /// Layout read here: byte 0 goes first, byte 1 is the sub-authority count, bytes 2-7 are a
    /// big-endian authority value, and 4-byte sub-authorities start at offset 8. Any exception returns
    /// whatever was built so far.
    /// </summary>
    public static string ConvertByteToStringSid(byte[] sidBytes)
    {
        var strSid = new StringBuilder("S-");

        try
        {
            // Byte 0 becomes the first number, so a value of 1 gives "S-1".
            strSid.Append(sidBytes[0].ToString());

            // When byte 5 or 6 is nonzero, the authority is formatted from bytes 1 to 6 behind a
            // "0x" prefix. No sub-authorities are appended in that branch.
            if (sidBytes[6] != 0 || sidBytes[5] != 0)
            {
                string authorityHex = string.Format("0x{0:2x}{1:2x}{2:2x}{3:2x}{4:2x}{5:2x}",
                    (Int16)sidBytes[1],
                    (Int16)sidBytes[2],
                    (Int16)sidBytes[3],
                    (Int16)sidBytes[4],
                    (Int16)sidBytes[5],
                    (Int16)sidBytes[6]);

                strSid.Append("-").Append(authorityHex);
            }
            else
            {
                // Big-endian over bytes 4-7, so 00 00 00 05 gives "-5".
                Int64 authority = (sidBytes[7]) +
                    (sidBytes[6] << 8) +
                    (sidBytes[5] << 16) +
                    (sidBytes[4] << 24);

                strSid.Append("-").Append(authority.ToString());

                // Byte 1 sets how many 4-byte sub-authorities follow. Each is read in the
                // platform's byte order (little-endian on common hardware) at offset 8 + 4*i, i.e.
                // 8, 12, 16 and so on. A count reaching past the array makes BitConverter throw,
                // and the catch then returns the partial string.
                var iSubAuthorityCount = Convert.ToInt32(sidBytes[1]);

                var iIndex = 0;

                for (int i = 0; i < iSubAuthorityCount; i++)
                {
                    iIndex = 8 + (i * 4);

                    UInt32 iSubAuthority = BitConverter.ToUInt32(sidBytes, iIndex);
                    strSid.Append("-").Append(iSubAuthority.ToString());
                }
            }
        }
        catch (Exception)
        {
        }

        return strSid.ToString();
    }

    public static string GetSidFromAttributeEntry(object attributeEntry)
    {

        // Binary attribute values are parsed directly. Any other value is cast to string, so an
        // entry that is neither byte[] nor string throws InvalidCastException.
        if (attributeEntry is byte[] valueBytes)
        {
            return ConvertByteToStringSid(valueBytes);
        }
        else
        {

            var valueString = (string)attributeEntry;

            // The string's UTF-8 bytes are parsed with the same byte layout as a binary SID.
            var sidbytes = Encoding.UTF8.GetBytes(valueString);

            return ConvertByteToStringSid(sidbytes);
        }
    }

    public static IEnumerable<ActiveDirectoryGroupData> GetGroupHierarchyForUserToList(string groupName,
    IEnumerable<ActiveDirectoryGroupData> groupData)
    {
        // A null name returns an empty list. A name not present in groupData makes First throw
        // InvalidOperationException.
        if (groupName is null)
        {
            return [];
        }

        var groupsInHeirarchy = new List<ActiveDirectoryGroupData>();

        // Materialised once so the repeated parent lookups don't re-enumerate groupData.
        var fullGroupDataList = groupData.ToList();

        var currentGroupData = fullGroupDataList.First(f => f.Name == groupName);

        groupsInHeirarchy.Add(currentGroupData);

        // Climbs parent links until a group has no parent or its parent is not in the list.
        // Reverse then puts the topmost group first, so Team under Dept under Root gives [Root,
        // Dept, Team].
        while (currentGroupData?.ParentGroupName != null)
        {
            currentGroupData = fullGroupDataList.FirstOrDefault(f => f.Name == currentGroupData.ParentGroupName);

            if (currentGroupData == null)
            {
                break;
            }

            groupsInHeirarchy.Add(currentGroupData);
        }

        groupsInHeirarchy.Reverse();

        return groupsInHeirarchy;
    }

    public static string GetGroupHierarchyForUserToString(string groupName, IEnumerable<ActiveDirectoryGroupData> groupData)
    {
        if (groupName is null)
        {
            return null;
        }

        // The starting group comes first, then each parent upward, as in "Team,Dept,Root". Unlike
        // the list version, a parent name missing from groupData makes First throw instead of
        // stopping.
        var groupHeirarchyString = new List<string>() { groupName };

        var currentGroupData = groupData.First(f => f.Name == groupName);

        while (currentGroupData.ParentGroupName != null)
        {
            groupHeirarchyString.Add(currentGroupData.ParentGroupName);

            currentGroupData = groupData.First(f => f.Name == currentGroupData.ParentGroupName);
        }

        return string.Join(",", groupHeirarchyString);
    }

}

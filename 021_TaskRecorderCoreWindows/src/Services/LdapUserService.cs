/*
 * Resolves the current Windows user to an Active Directory object and returns that object's GUID
 * as a string. The constructor captures three values once: an LDAP path for the current domain,
 * the user's objectGUID from SystemUserService, and the user's SID. GetUserIdentificator then
 * tries three lookups in order: by objectGUID, then by objectSid, then by SIDHistory. The first
 * entry found wins. Any exception is logged and turns into a null result.
 */
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;

namespace TaskRecorder.Core.Windows.Services;

[SupportedOSPlatform("windows")]
public class LdapUserService : ILdapUserService, IEnableLogger
{
    /// <summary>
    /// Null when SystemUserService could not resolve the user in the domain, which skips the
    /// objectGUID lookup.
    /// </summary>
    private readonly Guid? _currentUserObjectGuid;
    private readonly string _currentUserSidString;
    private readonly string _ldapPath;

    public LdapUserService()
    {
        _ldapPath = AutoDiscoverLdapPath();
        _currentUserObjectGuid = SystemUserService.GetCurrentUserObjectGuid();
        // The SID string is computed once here and can be null when the identity has no user SID.
        _currentUserSidString = WindowsIdentity.GetCurrent().User?.Value;
    }

    public string GetUserSid()
    {
        return _currentUserSidString;
    }

    public string? GetUserIdentificator()
    {
        try
        {
            // The objectGUID lookup needs both a discovered path and a GUID. The SID lookups below
            // do not check the path.
            if (_ldapPath != "" && _currentUserObjectGuid.HasValue)
            {
                var entry = FindUserByObjectGuid(_currentUserObjectGuid.Value);
                if (entry != null)
                    return entry.Guid.ToString();
            }

            if (!string.IsNullOrWhiteSpace(_currentUserSidString))
            {
                var entryBySid = FindUserBySid(_currentUserSidString);
                if (entryBySid != null)
                    return entryBySid.Guid.ToString();

                // SIDHistory is tried only after a direct objectSid match fails.
                var entryBySidHistory = FindUserBySidInSidHistory(_currentUserSidString);
                if (entryBySidHistory != null)
                    return entryBySidHistory.Guid.ToString();
            }
        }
        catch (Exception exception)
        {
            this.Log().Error(exception, "LDAP user service. GetUserIdentificator");
        }

        return null;
    }

    private string GetDefaultLdapPath()
    {
        try
        {
            var rootDirectoryEntry = Domain.GetCurrentDomain().GetDirectoryEntry();
            var ldapPath = rootDirectoryEntry.Path;
            return ldapPath.StartsWith("LDAP://") ? ldapPath : "LDAP://" + ldapPath;
        }
        catch (Exception e)
        {
            this.Log().Error(e, "LDAP user service. GetDefaultLdapPath");
            // Falls back to RootDSE when the current domain cannot be reached this way.
            return GetDefaultLdapPathFromRootDse();
        }
    }

    private string GetDefaultLdapPathFromRootDse()
    {
        try
        {
            using var rootDse = new DirectoryEntry("LDAP://rootdse");
            // Without defaultNamingContext the method falls through and returns an empty string.
            if (rootDse.Properties.Contains("defaultNamingContext"))
            {
                var defaultNamingContext = rootDse.Properties["defaultNamingContext"][0].ToString();
                return defaultNamingContext.StartsWith("LDAP://")
                    ? defaultNamingContext
                    : "LDAP://" + defaultNamingContext;
            }
        }
        catch
        {
            this.Log().Error("LDAP user service. GetDefaultLdapPathFromRootDse");
        }

        return string.Empty;
    }

    private string AutoDiscoverLdapPath()
    {
        var ldapPath = GetDefaultLdapPath();
        // Whitespace-only paths become exactly "", which the check in GetUserIdentificator relies
        // on.
        if (string.IsNullOrWhiteSpace(ldapPath))
        {
            return string.Empty;
        }

        return ldapPath;
    }

    private DirectoryEntry? FindUserBySidInSidHistory(string sid)
    {
        var sidObj = new SecurityIdentifier(sid);
        var binarySid = new byte[sidObj.BinaryLength];
        sidObj.GetBinaryForm(binarySid, 0);

        // Builds the LDAP binary escape form from the SID bytes. For bytes 01 05, BitConverter
        // gives "01-05", the Replace gives "01\05", and the leading backslash makes it "\01\05".
        var escapedSid = "\\" + BitConverter.ToString(binarySid).Replace("-", "\\");

        using var entry = new DirectoryEntry(_ldapPath);
        using var searcher = new DirectorySearcher(entry)
        {
            Filter = $"(&(objectClass=user)(SIDHistory={escapedSid}))",
            SearchScope = SearchScope.Subtree,
            PropertiesToLoad = { "samAccountName", "userPrincipalName" },
            ServerTimeLimit = TimeSpan.FromSeconds(10),
            ClientTimeout = TimeSpan.FromSeconds(10)
        };

        // FindOne returns the first match or null, so the method returns null when no user carries
        // this SID in SIDHistory.
        return searcher.FindOne()?.GetDirectoryEntry();
    }

    private DirectoryEntry? FindUserBySid(string sid)
    {
        var sidObj = new SecurityIdentifier(sid);
        var binarySid = new byte[sidObj.BinaryLength];
        sidObj.GetBinaryForm(binarySid, 0);

        var escapedSid = "\\" + BitConverter.ToString(binarySid).Replace("-", "\\");

        using var entry = new DirectoryEntry(_ldapPath);
        using var searcher = new DirectorySearcher(entry)
        {
            Filter = $"(&(objectClass=user)(objectSid={escapedSid}))",
            SearchScope = SearchScope.Subtree,
            PropertiesToLoad = { "samAccountName", "userPrincipalName" },
            ServerTimeLimit = TimeSpan.FromSeconds(10),
            ClientTimeout = TimeSpan.FromSeconds(10)
        };

        return searcher.FindOne()?.GetDirectoryEntry();
    }


    private DirectoryEntry? FindUserByObjectGuid(Guid guid)
    {
        // The GUID bytes come from Guid.ToByteArray. SystemUserService built this Guid from the
        // raw objectGUID bytes, so the round trip yields the same bytes the directory stores.
        using var entry = new DirectoryEntry(_ldapPath);

        // 1. Конвертируем Guid в массив байт
        var guidBytes = guid.ToByteArray();

        // 2. Формируем строку в формате \xx\xx\xx... (обратите внимание на ведущий слеш)
        var hexString = "\\" + BitConverter.ToString(guidBytes).Replace("-", "\\");

        // Формируем запрос с этой строкой
        using var searcher = new DirectorySearcher(entry)
        {
            Filter = $"(&(objectClass=user)(objectGUID=" + hexString + "))",
            SearchScope = SearchScope.Subtree,
            PropertiesToLoad = { "samAccountName", "userPrincipalName" },
            ServerTimeLimit = TimeSpan.FromSeconds(10),
            ClientTimeout = TimeSpan.FromSeconds(10)
        };

        return searcher.FindOne()?.GetDirectoryEntry();
    }
}

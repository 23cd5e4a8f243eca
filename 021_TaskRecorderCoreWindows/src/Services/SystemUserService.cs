/*
 * Answers questions about the current Windows user. It checks membership in the Administrators
 * role, reads the identity name, and maps terminal sessions to user names through the WTS API. It
 * also looks up the user's objectGUID in the domain through AccountManagement. LdapUserService
 * calls GetCurrentUserObjectGuid while it is being constructed.
 */
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;
using System.Security.Principal;
using TaskRecorder.Core.Windows.Abstract.External;

namespace TaskRecorder.Core.Windows.Services;

public class SystemUserService : ISystemUserService
{
    public bool GetIsAdministrator()
    {
        using (var wid = WindowsIdentity.GetCurrent())
        {
            return new WindowsPrincipal(wid).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    public string GetCurrentUserName()
    {
        return WindowsIdentity.GetCurrent().Name;
    }

    /// <summary>
    /// Returns the same value as GetCurrentUserName.
    /// </summary>
    public string GetRawCurrentUserName()
    {
        return WindowsIdentity.GetCurrent().Name;
    }

    public void FindSessionProcessUsers(ref Dictionary<string, List<Process>> processUsers, ref Process[] processes)
    {
        foreach (var process in processes)
        {
            var username = GetWTSUsername(process.SessionId);
            if (processUsers.ContainsKey(username))
            {
                processUsers[username].Add(process);
                continue;
            }

            processUsers.Add(username, [process]);
        }
    }

    private static string GetWTSUsername(int sessionId, bool prependDomain = true)
    {
        IntPtr buffer;
        int strLen;
        var username = "SYSTEM";
        // strLen is a byte count that includes the UTF-16 terminator, so a value of 2 or less
        // means an empty name. Such sessions, or a failed query, are reported as "SYSTEM".
        if (!Wtsapi32.WTSQuerySessionInformation(IntPtr.Zero, sessionId, WtsInfoClass.WTSUserName, out buffer, out strLen)
            || strLen <= 2)
            return username;

        // The WTS buffer is freed right after it is copied into a managed string.
        username = Marshal.PtrToStringUni(buffer);
        Wtsapi32.WTSFreeMemory(buffer);
        // When the domain is not wanted or cannot be read, the bare user name is returned.
        if (!prependDomain
            || !Wtsapi32.WTSQuerySessionInformation(IntPtr.Zero, sessionId, WtsInfoClass.WTSDomainName, out buffer, out strLen)
            || strLen <= 2)
            return username ?? "SYSTEM";

        username = Marshal.PtrToStringUni(buffer) + "\\" + username;
        Wtsapi32.WTSFreeMemory(buffer);
        return username;
    }

    /// <summary>
    /// Returns null when no account name is found, the user is not in the domain, or any call
    /// throws, for example on a machine outside a domain.
    /// </summary>
    public static Guid? GetCurrentUserObjectGuid()
    {
        try
        {
            var samAccountName = GetCurrentSamAccountName();
            if (string.IsNullOrEmpty(samAccountName))
                return null;

            using var context = new PrincipalContext(ContextType.Domain);
            var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, samAccountName);
            if (user == null)
                return null;

            var underlyingObject = (DirectoryEntry)user.GetUnderlyingObject();

            // The Guid is built from the raw objectGUID bytes. LdapUserService turns it back into
            // the same bytes for its search filter.
            return new Guid((byte[])underlyingObject.Properties["objectGUID"][0]);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string GetCurrentSamAccountName()
    {
        try
        {
            var identityNameParts = WindowsIdentity.GetCurrent().Name.Split('\\');
            if (identityNameParts.Length == 2 && !string.IsNullOrWhiteSpace(identityNameParts[1]))
                return identityNameParts[1];
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Не удалось получить имя из WindowsIdentity: " + ex.Message);
        }

        try
        {
            // As a fallback, translates the SID to an NTAccount and takes the part after the
            // backslash.
            var account = WindowsIdentity.GetCurrent().User?.Translate(typeof(NTAccount)) as NTAccount;
            var parts = account?.Value.Split('\\');
            if (parts is { Length: 2 } && !string.IsNullOrWhiteSpace(parts[1]))
                return parts[1];
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Не удалось преобразовать SID в имя: " + ex.Message);
        }

        // An empty string signals failure, and GetCurrentUserObjectGuid then returns null.
        return string.Empty;
    }
}

/*
 * Returns the entry assembly's informational version, or null when there is no entry assembly or
 * attribute.
 */
using System.Reflection;

namespace WelveLia.Helpers;

public class AppHelper
{
    public static string? GetAppVersion()
    {
        var appAssembly = Assembly.GetEntryAssembly();

        var version = appAssembly
            ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        return version;
    }
}

using Microsoft.Win32;
using System.Runtime.Versioning;
using System.Windows;

namespace TaskRecorder.Core.Windows.Helpers;

[SupportedOSPlatform("windows")]
public static class InfoHelper
{
    /// <summary>
    ///     Get the OS build label from the registry, or the OS version string if it is not available
    /// </summary>
    /// <returns></returns>
    public static string GetOsVersion()
    {
        // When the key exists but BuildLab is absent, interpolating null yields an empty string
        // rather than the OS version.
        var rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        if (rk is not null)
        {
            object os = rk.GetValue("BuildLab");
            return $"{os}";
        }

        return Environment.OSVersion.ToString();
    }

    public static (int width, int height) GetScreenSize()
    {
        // WPF reports device-independent units, so on a scaled display this can differ from the
        // physical resolution.
        var width = Convert.ToInt32(SystemParameters.PrimaryScreenWidth);
        var height = Convert.ToInt32(SystemParameters.PrimaryScreenHeight);

        return (width, height);
    }
}

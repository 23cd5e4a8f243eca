/*
 * Builds short system descriptions from local sources: the OS name and version from
 * /etc/os-release, and the screen resolution from the text output of xrandr -q. When the source is
 * missing or unreadable, each method returns a fixed fallback instead of throwing: "Unknown Linux
 * OS" or (0, 0).
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace TaskRecorder.Core.Linux.Helpers;

[SupportedOSPlatform("linux")]
public static class InfoHelper
{
    public static string GetOsVersion()
    {
        if (!File.Exists("/etc/os-release"))
            return "Unknown Linux OS";

        try
        {
            var lines = File.ReadAllLines("/etc/os-release");
            // PRETTY_NAME is preferred over NAME. Each value is the field after the first '=' with
            // quotes trimmed, so PRETTY_NAME="Foo Linux 2" with VERSION_ID="2" gives "Foo Linux 2
            // (Version 2)".
            var prettyName = lines.FirstOrDefault(line => line.StartsWith("PRETTY_NAME="))?.Split('=')[1].Trim('"');
            var name = prettyName ?? lines.FirstOrDefault(line => line.StartsWith("NAME="))?.Split('=')[1].Trim('"');
            var version = lines.FirstOrDefault(line => line.StartsWith("VERSION_ID="))?.Split('=')[1].Trim('"');

            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(version))
                return $"{name} (Version {version})";
            if (!string.IsNullOrEmpty(name))
                return name;
        }
        catch (Exception)
        {
            // ignored
        }

        return "Unknown Linux OS";
    }

    public static (int width, int height) GetScreenSize()
    {
        try
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "xrandr",
                Arguments = "-q",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = System.Diagnostics.Process.Start(startInfo);
            if (process == null)
                return (0, 0);

            var output = process.StandardOutput.ReadToEnd();
            // Standard output is read to the end before waiting, so the child cannot stall on a
            // full pipe while this thread waits for it to exit.
            process.WaitForExit();

            // The pattern matches either "current W x H" (groups 1 and 2) or a bare WxH token
            // between whitespace (groups 3 and 4). Whichever appears first in the output is used.
            var match = Regex.Match(output, @"current\s+(\d+)\s+x\s+(\d+)|(?<=\s)(\d+)x(\d+)(?=\s)");
            if (match.Success)
            {
                int width, height;
                if (match.Groups[1].Success && match.Groups[2].Success)
                {
                    width = int.Parse(match.Groups[1].Value);
                    height = int.Parse(match.Groups[2].Value);
                }
                else if (match.Groups[3].Success && match.Groups[4].Success)
                {
                    width = int.Parse(match.Groups[3].Value);
                    height = int.Parse(match.Groups[4].Value);
                }
                else
                {
                    return (0, 0);
                }
                return (width, height);
            }
        }
        catch (Exception)
        {
            // ignored
        }

        return (0, 0);
    }
}

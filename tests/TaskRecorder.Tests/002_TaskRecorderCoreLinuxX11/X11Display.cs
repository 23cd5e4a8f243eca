using System.Diagnostics;
using System.Runtime.InteropServices;
using TaskRecorder.Core.Linux.X11;
using TaskRecorder.Core.Linux.X11.SafeHandles;
using Xunit;

namespace TaskRecorder.Tests.TaskRecorderCoreLinuxX11;

/// <summary>
/// Gives the X11 tests a display: the one in DISPLAY, else an Xvfb started here (screen Width x
/// Height, depth 24) and stopped when the test run ends.
/// </summary>
internal static class X11Display
{
    public const int Width = 1024, Height = 768;

    /// <summary>
    /// True when this run started Xvfb, so the screen size is known.
    /// </summary>
    public static bool Started { get; private set; }

    private static SafeDisplayHandle? _connection;

    public static readonly string? SkipReason = Start();

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    private static string? Start()
    {
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            return null;
        var xvfb = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':')
            .Select(dir => Path.Combine(dir, "Xvfb")).FirstOrDefault(File.Exists);
        if (xvfb is null)
            return "No X display: DISPLAY is not set and Xvfb is not installed (apt-get install xvfb).";

        // Both test projects may start one at once: a number another Xvfb took meanwhile makes this one exit, and the
        // next free number is tried.
        var number = 0;
        foreach (var free in Enumerable.Range(90, 100).Where(n => !File.Exists($"/tmp/.X{n}-lock") && !File.Exists($"/tmp/.X11-unix/X{n}")).Take(5))
        {
            var process = Process.Start(new ProcessStartInfo(xvfb, $":{free} -screen 0 {Width}x{Height}x24 -nolisten tcp -terminate")
            {
                RedirectStandardOutput = true, RedirectStandardError = true
            })!;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (var i = 0; i < 100 && !File.Exists($"/tmp/.X11-unix/X{free}") && !process.HasExited; i++)
                Thread.Sleep(100);
            Thread.Sleep(200);
            if (process.HasExited)
                continue;
            number = free;
            break;
        }
        if (number == 0)
            return "Xvfb did not start.";

        // Xlib reads DISPLAY from the native environment, which Environment.SetEnvironmentVariable leaves alone.
        setenv("DISPLAY", $":{number}", 1);
        Environment.SetEnvironmentVariable("DISPLAY", $":{number}");
        // Xvfb -terminate exits when its last client leaves: this connection lives as long as the test process.
        _connection = XLib.XOpenDisplay(null);
        Started = true;
        return null;
    }
}

public sealed class X11FactAttribute : FactAttribute
{
    public X11FactAttribute() => Skip = X11Display.SkipReason;
}

/*
 * Two independent helpers. ExitAsAdministrator relaunches the running executable with an elevation
 * request and an "exit" argument, waits for it, and reports whether it exited with code 0.
 * SendCloseMessageToService writes the current user name to a local named pipe as one line,
 * optionally tagged "#open", and logs any failure instead of throwing.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System;
using NLog;

namespace TaskRecorder.Core.Helpers;
public static class AdminProcessHelpers
{
    public static bool ExitAsAdministrator()
    {
        var processModule = Process.GetCurrentProcess().MainModule;
        if (processModule != null)
        {
            try
            {
                // The runas verb needs UseShellExecute set to true; a declined elevation prompt
                // throws, which the catch turns into false.
                var proc = Process.Start(new ProcessStartInfo
                {
                    UseShellExecute = true,
                    FileName = processModule.FileName,
                    Verb = "runas",
                    Arguments = "exit"
                });
                if (proc != null)
                {
                    // Blocks until the elevated instance exits, and only exit code 0 counts as
                    // success.
                    proc.WaitForExit();
                    if (proc.ExitCode == 0) { return true; }
                }
            }
            catch (Exception)
            {
                return false;
            }

        }
        return false;
    }

    public static void SendCloseMessageToService(bool isOpen = false)
    {
        var logger = LogManager.GetCurrentClassLogger();
        try
        {
            using var pipeClient = new NamedPipeClientStream(".", "TaskRecorderAppExitNotifications", PipeDirection.Out, PipeOptions.Asynchronous);
            // Throws TimeoutException if no pipe server accepts within one second; the catch below
            // only logs it.
            pipeClient.Connect(TimeSpan.FromSeconds(1));
            var message = Environment.UserName;
            // For example, user "u1" with isOpen true sends "u1#open".
            if (isOpen) { message += "#open"; }

            logger.Log(LogLevel.Debug, "Sending close message to service with name" + message);

            using var sw = new StreamWriter(pipeClient);
            sw.WriteLine(message);
            sw.Flush();
        }
        catch (Exception ex)
        {
            logger.Log(LogLevel.Error, ex.ToString());
            logger.Log(LogLevel.Error, ex.StackTrace);
        }
    }

}

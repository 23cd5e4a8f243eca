/*
 * Queries processes on Linux by running the pgrep and ps tools and by reading procfs status files.
 * EnumerateProcesses and GetProcessOwner both build a child process with redirected output through
 * CreateProcess. EnumerateProcesses parses that output line by line and GetProcessOwner reads it
 * whole. GetParent asks libc for the current process and reads the PPid field from procfs for any
 * other process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using TaskRecorder.Core.Linux.Services.Interop;
using TaskRecorder.Shared.Contracts;
using Process = System.Diagnostics.Process;

namespace TaskRecorder.Core.Linux.Services;

[SupportedOSPlatform("linux")]
public sealed partial class SystemProcessService : ISystemProcessService
{
    /// <summary>
    /// <option>
    /// <list type="table">
    ///   <listheader>
    ///     <term>Value</term>
    ///     <description>Description</description>
    ///   </listheader>
    ///   <item>
    ///     <term>-u <em>userName</em></term>
    ///     <description>select by effective usernameUsername must be numeric or be possible to be converted to numeric. (for example by getpwnam(3) of the local system). Selected are processes with effective user name.</description>
    ///   </item>
    /// </list>
    /// </option>
    /// </summary>
    public IEnumerable<Process> EnumerateProcesses(string userName)
    {
        // Because the method is an iterator, this check runs on the first MoveNext rather than
        // when the method is called.
        if (string.IsNullOrWhiteSpace(userName))
            throw new ArgumentException(@$"'{nameof(userName)}' cannot be null or whitespace.", nameof(userName));

        // Each argument goes into ArgumentList, so the user name reaches pgrep as one argv entry
        // with no quoting.
        using var proc = CreateProcess($"pgrep", "-u", userName);
        if (!proc.Start())
            yield break;
        while (true)
        {
            var line = proc.StandardOutput.ReadLine();
            if (line is null)
                break;
            // Lines that do not parse as an integer are skipped, and so is the ID of the pgrep
            // process itself.
            if (int.TryParse(line, out var pid) && pid != proc.Id)
                yield return Process.GetProcessById(pid);
        }
    }

    public Process GetParent(Process process)
    {
        if (process is null)
            throw new ArgumentNullException(nameof(process));

        int? ppid = null;

        // For the current process the parent ID comes straight from getppid and no procfs read is
        // made.
        if (process.Id == LibC.getpid())
            return Process.GetProcessById((int)(ppid = LibC.getppid()));

        // The status file holds lines such as "PPid:\t1234"; the first line that matches ends the
        // scan.
        foreach (var line in File.ReadLines($"/proc/{process.Id}/task/{process.Id}/status"))
        {
            var match = GetPPidRegex().Match(line);
            if (match.Success)
            {
                ppid = int.Parse(match.ValueSpan);
                break;
            }
        }

        if (!ppid.HasValue)
            throw new InvalidOperationException($"Cannot read status of process with ID {process.Id}.");

        return Process.GetProcessById(ppid.Value);
    }

    /// <summary>
    /// The lookbehind keeps only the digits, so "PPid:\t1234" matches "1234", which GetParent
    /// parses directly.
    /// </summary>
    [GeneratedRegex(@"(?<=^PPid:\s+)\d+$", RegexOptions.Singleline)]
    private static partial Regex GetPPidRegex();

    private static Process CreateProcess(string fileName, params string[] args)
    {
        // Redirecting standard output requires UseShellExecute to be false.
        var proc = new Process
        {
            StartInfo =
            {
                FileName = fileName,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            }
        };

        foreach (var arg in args)
            proc.StartInfo.ArgumentList.Add(arg);

        return proc;
    }

    public string? GetProcessOwner(int processId)
    {
        using var proc = CreateProcess("ps", "-f", "--format", "user", "--no-headers", "--pid", processId.ToString());

        if (!proc.Start())
            return null;
        // Empty output, as for an ID that ps does not find, yields null; otherwise Trim drops the
        // trailing newline.
        if (proc.StandardOutput.ReadToEnd() is not { Length: > 0 } output)
            return null;

        return output.Trim();
    }
}

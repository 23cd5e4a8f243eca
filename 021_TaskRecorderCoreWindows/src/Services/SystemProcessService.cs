using System.Diagnostics;
using System.Management;

namespace TaskRecorder.Core.Windows.Services;

[SupportedOSPlatform("windows")]
public sealed class SystemProcessService : ISystemProcessService
{
    /// <summary>
    /// This is an iterator, so the argument check and the WMI query run only when enumeration
    /// starts, not when the method is called.
    /// </summary>
    public IEnumerable<Process> EnumerateProcesses(string userName)
    {
        if (string.IsNullOrWhiteSpace(userName))
        {
            throw new ArgumentException(
                $"'{nameof(userName)}' cannot be null or whitespace.",
                nameof(userName));
        }

        using var search = InvokeWmiQuery("Select * From Win32_Process");

        foreach (var obj in search.OfType<ManagementObject>())
        {
            var argList = new[] { string.Empty, string.Empty };
            try
            {
                // A non-zero GetOwner result or any exception means the owner is unknown, and the
                // process is skipped.
                if (Convert.ToInt32(obj.InvokeMethod("GetOwner", argList)) != 0)
                {
                    continue;
                }
            }
            catch
            {
                continue;
            }

            var currentUserName = argList[1] + "\\" + argList[0];
            if (currentUserName != userName)
            {
                continue;
            }

            var procId = Convert.ToInt32(obj.Properties["ProcessId"].Value);
            Process process;
            try
            {
                // A process that exited after the query throws ArgumentException here and is
                // skipped.
                process = Process.GetProcessById(procId);
            }
            catch (ArgumentException)
            {
                continue;
            }

            yield return process;
        }
    }

    public Process? GetParent(Process process)
    {
        if (process is null)
        {
            throw new ArgumentNullException(nameof(process));
        }

        try
        {
            using var search = InvokeWmiQuery($"Select * From Win32_Process Where ProcessID = {process.Id}");

            // Yields null when no row matches. If the parent has exited, GetProcessById throws and
            // the catch returns null.
            return search.OfType<ManagementObject>()
                .Select(obj => obj["ParentProcessId"])
                .Select(Convert.ToInt32)
                .Select(Process.GetProcessById)
                .FirstOrDefault();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public string? GetProcessOwner(int processId)
    {
        // Returns the owner from the first row whose GetOwner call succeeds, and null otherwise.
        using var search = InvokeWmiQuery($"Select * From Win32_Process Where ProcessID = {processId}");
        foreach (var managementObject in search.OfType<ManagementObject>())
        {
            var argList = new[] { string.Empty, string.Empty };
            try
            {
                var returnVal = managementObject.InvokeMethod("GetOwner", argList);
                if (Convert.ToInt32(returnVal) == 0)
                {
                    return argList[1] + "\\" + argList[0];
                }
            }
            catch
            {
            }
        }

        return null;
    }

    private static ManagementObjectCollection InvokeWmiQuery(string query)
    {
        // Only the searcher is disposed here. The collection stays alive for the caller.
        using var searcher = new ManagementObjectSearcher(query);
        var queryCollection = searcher.Get();
        return queryCollection;
    }
}

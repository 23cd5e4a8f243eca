/*
 * Answers user questions on Linux from Environment values and groups processes by owner.
 * FindSessionProcessUsers takes a single snapshot of process owners from one ps run through
 * GetAllProcessOwners. It then files each live process under its owner name in the caller's
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TaskRecorder.Shared.Contracts;

namespace TaskRecorder.Core.Linux.Services;

public class SystemUserService : ISystemUserService
{
    /// <summary>
    /// Returns true without any check.
    /// </summary>
    public bool GetIsAdministrator()
    {
        return true;
    }

    public string? GetCurrentUserName()
    {
        // Joins machine and user with a backslash: machine "host" and user "dev" give "host\dev".
        return $"{Environment.MachineName}\\{Environment.UserName}";
    }
    
    public string? GetRawCurrentUserName()
    {
        return Environment.UserName;
    }
    
    /// <summary>
    /// Entries are added to the dictionary passed in, and neither ref argument is reassigned.
    /// Processes missing from the snapshot go under "unknown". An exception while handling one
    /// process skips only that process.
    /// </summary>
    public void FindSessionProcessUsers(ref Dictionary<string, List<Process>> processUsers, ref Process[] processes)
    {
        var allOwners = GetAllProcessOwners();
        
        foreach (var process in processes)
        {
            try
            {
                if (process.HasExited)
                    continue;

                string user;
                if (allOwners.TryGetValue(process.Id, out var owner))
                    user = owner;
                else
                    user = "unknown";
                
                if (processUsers.ContainsKey(user))
                    processUsers[user].Add(process);
                else
                    processUsers.Add(user, [process]);
            }
            catch (Exception)
            {
            }
        }
    }

    private Dictionary<int, string> GetAllProcessOwners()
    {
        var result = new Dictionary<int, string>();

        try
        {
            var psInfo = new ProcessStartInfo
            {
                FileName = "ps",
                Arguments = "-eo pid,user --no-headers",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using var p = Process.Start(psInfo);
            if (p == null) return result;

            while (!p.StandardOutput.EndOfStream)
            {
                var line = p.StandardOutput.ReadLine();
                if (string.IsNullOrWhiteSpace(line)) continue;

                // A line such as "  1234 root" trims and splits into ["1234", "root"], which
                // stores result[1234] = "root". Lines with fewer than two fields or a non-numeric
                // first field are ignored.
                var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;

                if (int.TryParse(parts[0], out int pid))
                {
                    var user = parts[1];
                    result[pid] = user;
                }
            }

            p.WaitForExit();
        }
        catch (Exception ex)
        {
            // On failure the message is written to the console, and any entries read before the
            // failure are still returned.
            Console.WriteLine("Ошибка при получении владельцев процессов: " + ex.Message);
        }

        return result;
    }
}

/*
 * Samples whole-system CPU and memory use from /proc. CPU usage is a delta between consecutive
 * calls, so the previous totals are kept in static fields guarded by a lock. Memory usage is
 * computed afresh from /proc/meminfo on each call. Both return 0 instead of throwing when a file
 * is missing or its contents do not parse.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TaskRecorder.Core.Linux.Helpers;

public static class PerformanceHelper
{
    /// <summary>
    /// Cumulative tick totals from the previous sample; a _prevTotal of 0 means no sample has been
    /// taken yet.
    /// </summary>
    private static long _prevTotal = 0;
    private static long _prevIdle = 0;
    private static readonly object _cpuLock = new object();

    public static float GetCpuUsage()
    {
        return GetCpuUsageInternal();
    }

    private static float GetCpuUsageInternal()
    {
        try
        {
            string? line;
            using (var reader = new StreamReader("/proc/stat"))
            {
                line = reader.ReadLine();
            }

            if (string.IsNullOrWhiteSpace(line))
                return 0f;

            var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || parts[0] != "cpu")
                return 0f;

            // Fields that fail to parse count as 0; total is the sum of every numeric field after
            // the "cpu" label.
            var numbers = parts.Skip(1).Select(p => long.TryParse(p, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0L).ToArray();
            var total = numbers.Sum();
            // idle = idle + iowait (fields 4 and 5 in /proc/stat cpu line)
            long idle = 0L;
            if (numbers.Length > 3) idle += numbers[3];
            if (numbers.Length > 4) idle += numbers[4];

            lock (_cpuLock)
            {
                // The first call only stores a baseline and reports 0, so a real figure needs at
                // least two calls.
                if (_prevTotal == 0)
                {
                    _prevTotal = total;
                    _prevIdle = idle;
                    return 0f;
                }

                var deltaTotal = total - _prevTotal;
                var deltaIdle = idle - _prevIdle;

                // The baseline is replaced before the checks below, so even a sample whose result
                // is rejected becomes the reference for the next call.
                _prevTotal = total;
                _prevIdle = idle;

                if (deltaTotal <= 0)
                    return 0f;

                // For example, if total rose by 200 ticks while idle rose by 50, usage is (1 -
                // 50/200) * 100 = 75.
                var usage = (1.0 - ((double)deltaIdle / deltaTotal)) * 100.0;
                if (double.IsNaN(usage) || double.IsInfinity(usage))
                    return 0f;
                if (usage < 0) usage = 0;
                if (usage > 100) usage = 100;
                return (float)usage;
            }
        }
        catch (Exception)
        {
            return 0f;
        }
    }

    public static float GetMemoryUsage()
    {
        try
        {
            var lines = File.ReadAllLines("/proc/meminfo");
            long memTotalKb = 0;
            // A value of -1 marks MemAvailable and MemFree as absent, distinct from a real value
            // of 0.
            long memAvailableKb = -1;
            long memFreeKb = -1;
            long buffersKb = 0;
            long cachedKb = 0;

            foreach (var rawLine in lines)
            {
                if (string.IsNullOrWhiteSpace(rawLine))
                    continue;

                var parts = rawLine.Trim().Split(new[] { ':' }, 2);
                if (parts.Length != 2)
                    continue;

                var key = parts[0].Trim();
                var rest = parts[1].Trim();
                // kB value is first token
                var tokens = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                long valueKb = 0;
                if (tokens.Length > 0)
                {
                    long.TryParse(tokens[0], NumberStyles.Any, CultureInfo.InvariantCulture, out valueKb);
                }

                switch (key)
                {
                    case "MemTotal":
                        memTotalKb = valueKb;
                        break;
                    case "MemAvailable":
                        memAvailableKb = valueKb;
                        break;
                    case "MemFree":
                        memFreeKb = valueKb;
                        break;
                    case "Buffers":
                        buffersKb = valueKb;
                        break;
                    case "Cached":
                        cachedKb = valueKb;
                        break;
                }
            }

            if (memTotalKb <= 0)
                return 0f;

            long usedKb;
            // MemAvailable is used when present; otherwise free memory, buffers and cache all
            // count as not used.
            if (memAvailableKb >= 0)
            {
                usedKb = memTotalKb - memAvailableKb;
            }
            else if (memFreeKb >= 0)
            {
                usedKb = memTotalKb - (memFreeKb + buffersKb + cachedKb);
            }
            else
            {
                return 0f;
            }

            if (usedKb < 0)
                usedKb = 0;

            var percent = (double)usedKb * 100.0 / memTotalKb;
            // The percentage is truncated to a whole number before being returned as a float. For
            // example, 16,000,000 kB total with 4,000,000 kB available gives 75.
            return (int)percent;
        }
        catch (Exception)
        {
            return 0f;
        }
    }
}

/*
 * Keeps two shared counters, total processor time and committed memory in use, created once in the
 * static constructor and read on each call.
 */
using System.Diagnostics;

namespace TaskRecorder.Core.Windows.Helpers;

public static class PerformanceHelper
{
    private static readonly PerformanceCounter _theCPUCounter;
    private static readonly PerformanceCounter _theMemCounter;

    static PerformanceHelper()
    {
        _theCPUCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
        _theMemCounter = new PerformanceCounter("Memory", "% Committed Bytes In Use");

        // The first NextValue of a rate counter returns 0, so priming both counters here gives the
        // first Get call a real reading.
        _theCPUCounter.NextValue();
        _theMemCounter.NextValue();
    }

    public static float GetCpuUsage()
    {
        return _theCPUCounter.NextValue();
    }

    public static float GetMemoryUsage()
    {
        return _theMemCounter.NextValue();
    }
}

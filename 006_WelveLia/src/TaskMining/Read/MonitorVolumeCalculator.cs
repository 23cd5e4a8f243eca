/*
 * Adds up, per recorder, the event counts of its log ids, and gives every recorder key in the
 * input an entry in the result.
 */
using WelveLia.Infrastructure.Sqlite.TaskMining;
using System.Net.NetworkInformation;
using Microsoft.Data.Sqlite;

namespace WelveLia.TaskMining.Read;

public static class MonitorVolumeCalculator
{
    public static Dictionary<int, long> SumByRecorder(
        IReadOnlyDictionary<int, IReadOnlyList<int>> recorderLogsMap,
        IReadOnlyDictionary<int, int> firstEventMap)
    {
        var result = new Dictionary<int, long>();

        foreach (var kvp in recorderLogsMap)
        {
            long sum = 0;

            foreach (var logId in kvp.Value)
            {
                // Logs without a count add nothing, so logs [3, 5] with counts {3: 10} give a sum
                // of 10.
                if (firstEventMap.TryGetValue(logId, out var count))
                    sum += count;
            }

            result[kvp.Key] = sum;
        }

        return result;
    }
}

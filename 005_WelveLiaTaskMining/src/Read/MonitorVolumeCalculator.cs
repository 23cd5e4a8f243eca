namespace WelveLia.TaskMining.Read;

public static class MonitorVolumeCalculator
{
    /// <summary>
    /// Sums per-recorder record counts using one dictionary lookup per log id.
    /// Log ids without a known count are skipped.
    /// </summary>
    public static Dictionary<int, long> SumByRecorder(
        IReadOnlyDictionary<int, IReadOnlyList<int>> logIdsByRecorder,
        IReadOnlyDictionary<int, int> countsByLogId)
    {
        var result = new Dictionary<int, long>();
        foreach (var (recorderId, logIds) in logIdsByRecorder)
        {
            // Summed as long so many int counts cannot overflow; a recorder whose log ids all lack
            // counts still gets an entry of zero.
            long sum = 0;
            foreach (var logId in logIds)
            {
                if (countsByLogId.TryGetValue(logId, out var count))
                    sum += count;
            }
            result[recorderId] = sum;
        }
        return result;
    }
}

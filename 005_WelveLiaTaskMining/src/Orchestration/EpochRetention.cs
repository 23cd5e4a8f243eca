/*
 * Picks which epoch runs to remove so that only the newest few stay.
 */
namespace WelveLia.TaskMining.Orchestration;

public static class EpochRetention
{
    public const int DefaultKeepCount = 10;

    public static IReadOnlyList<int> SelectEpochsToEvict(
        IReadOnlyList<int> epochRunIdsNewestFirst,
        int keepCount = DefaultKeepCount)
    {
        if (epochRunIdsNewestFirst.Count == 0)
        {
            return Array.Empty<int>();
        }

        // A keep count below 1 is raised to 1, so the newest epoch is never evicted.
        var effectiveKeep = keepCount < 1 ? 1 : keepCount;

        var ordered = new List<int>();
        var seen = new HashSet<int>();
        foreach (var id in epochRunIdsNewestFirst)
        {
            if (seen.Add(id))
            {
                ordered.Add(id);
            }
        }

        // Example: [9, 8, 8, 7, 6] with keep 2 dedupes to [9, 8, 7, 6], skips two to [7, 6] and
        // reverses to [6, 7], so eviction runs oldest first.
        return ordered.Skip(effectiveKeep).Reverse().ToList();
    }
}

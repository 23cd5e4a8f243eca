using System.Collections.Generic;
using System.Linq;

namespace WelveLia.TaskMining.Read;

public readonly record struct ActionShare(string ClusterId, double Share);

/// <summary>Process composition: active time is spent inside an operation, and every task in that operation's action
/// sequence shares in it. Share is the summed duration of the operations whose action sequence contains the task over
/// the total active time. A task that repeats within an operation counts once toward it.</summary>
public static class ProcessCompositionCalculator
{
    public static IReadOnlyList<ActionShare> ActionShares(
        IReadOnlyCollection<OperationTime> occurrences,
        IReadOnlyDictionary<int, string[]> sequenceByOperation)
    {
        // Operations without a sequence still count toward this total. Shares can sum above 1: a
        // 10 s operation with tasks A and B gives each a share of 1.0.
        double totalSeconds = occurrences.Sum(occurrence => occurrence.DurationS);
        // An empty or zero total returns no shares rather than dividing by zero.
        if (totalSeconds <= 0)
            return [];

        var secondsByCluster = new Dictionary<string, double>();
        foreach (var occurrence in occurrences)
        {
            if (!sequenceByOperation.TryGetValue(occurrence.OperationId, out var sequence))
                continue;

            // A task occurring twice inside the operation still counts once toward it.
            foreach (var clusterId in sequence.Distinct())
                secondsByCluster[clusterId] = secondsByCluster.GetValueOrDefault(clusterId) + occurrence.DurationS;
        }

        // Equal shares fall back to ordinal id order, so the output order is deterministic.
        return secondsByCluster
            .Select(pair => new ActionShare(pair.Key, pair.Value / totalSeconds))
            .OrderByDescending(share => share.Share)
            .ThenBy(share => share.ClusterId, System.StringComparer.Ordinal)
            .ToList();
    }
}

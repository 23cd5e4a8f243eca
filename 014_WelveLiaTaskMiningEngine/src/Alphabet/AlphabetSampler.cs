/*
 * Chooses which kept hashes train the alphabet when there are more of them than maxTrainUnique.
 * Occurrences are counted over the whole log. With a positive quota, each department first
 * reserves its most frequent hashes. The remaining budget is filled with the globally most
 * frequent unreserved hashes. Ties are broken by ordinal hash order, so the result is
 * deterministic, and the output keeps the order of keptHashes.
 */
using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Alphabet;

/// <summary>
/// Отбирает подмножество уникальных событий для построения алфавита. Отбор идёт по убыванию общесистемного
/// числа вхождений; при положительной квоте сначала резервируются самые частые события каждого отдела.
/// </summary>
public static class AlphabetSampler
{
    /// <summary>
    /// Возвращает отобранное подмножество хешей, сохраняя порядок <paramref name="keptHashes"/>. Если
    /// ограничение не задано или уникальных событий не больше него, процедура не выполняется.
    /// </summary>
    public static IReadOnlyList<string> Select(
        IReadOnlyList<string> keptHashes,
        TokenizedLog log,
        IReadOnlyDictionary<long, string> departments,
        int? maxTrainUnique,
        int perDepartmentQuota,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var kept = new HashSet<string>(keptHashes, StringComparer.Ordinal);
        // Limit and count compare distinct hashes; the unchanged input list is returned as is.
        if (maxTrainUnique is null || kept.Count <= maxTrainUnique)
        {
            return keptHashes;
        }

        var totalOccurrences = OccurrenceCounts.ByHash(log, cancellationToken);
        // A hash never seen in the log counts as 0.
        var globalCount = kept.ToDictionary(hash => hash, hash => totalOccurrences.GetValueOrDefault(hash), StringComparer.Ordinal);
        var reserved = new HashSet<string>(StringComparer.Ordinal);
        if (perDepartmentQuota > 0)
        {
            var countsByDepartment = CountByDepartment(kept, log, departments, cancellationToken);
            foreach (var departmentCounts in countsByDepartment.Values)
            {
                // Example: with quota 2 and department counts {a:5, b:5, c:9}, c is reserved, then
                // a wins the tie with b ordinally.
                reserved.UnionWith(departmentCounts
                    .OrderByDescending(static entry => entry.Value)
                    .ThenBy(static entry => entry.Key, StringComparer.Ordinal)
                    .Take(perDepartmentQuota)
                    .Select(static entry => entry.Key));
            }
        }

        var limit = maxTrainUnique.Value;
        HashSet<string> selected;
        if (reserved.Count >= limit)
        {
            // When reservations alone reach the limit, they are cut by global frequency, so some
            // departments can lose reserved hashes.
            selected = [.. ByGlobalFrequency(reserved, globalCount).Take(limit)];
        }
        else
        {
            selected = [.. reserved];
            // Otherwise all reservations stay, and the budget left over, limit minus reserved,
            // goes to the most frequent unreserved hashes.
            selected.UnionWith(ByGlobalFrequency(kept.Where(hash => !reserved.Contains(hash)), globalCount)
                .Take(limit - reserved.Count));
        }

        return keptHashes.Where(selected.Contains).ToList();
    }

    private static IEnumerable<string> ByGlobalFrequency(IEnumerable<string> hashes, IReadOnlyDictionary<string, int> globalCount)
    {
        return hashes
            .OrderByDescending(hash => globalCount.GetValueOrDefault(hash))
            .ThenBy(static hash => hash, StringComparer.Ordinal);
    }

    private static Dictionary<string, Dictionary<string, int>> CountByDepartment(
        HashSet<string> kept,
        TokenizedLog log,
        IReadOnlyDictionary<long, string> departments,
        CancellationToken cancellationToken)
    {
        var countsByDepartment = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
        // Trace counter passed to the cancellation check.
        var traceSeen = 0;
        foreach (var traceId in log.TraceIds)
        {
            var run = log.SequenceByTrace[traceId];
            DistinctRows.CheckCancellation(traceSeen++, cancellationToken);
            // Traces without a department mapping are pooled under "NO_DEPARTMENT".
            var department = departments.GetValueOrDefault(traceId, "NO_DEPARTMENT");
            if (!countsByDepartment.TryGetValue(department, out var counts))
            {
                counts = new Dictionary<string, int>(StringComparer.Ordinal);
                countsByDepartment.Add(department, counts);
            }

            foreach (var token in run)
            {
                var hash = log.Vocabulary.UniqueHash[token];
                if (kept.Contains(hash))
                {
                    // Every occurrence counts, so a hash repeated within one trace adds once per
                    // token.
                    counts[hash] = counts.GetValueOrDefault(hash) + 1;
                }
            }
        }

        return countsByDepartment;
    }
}

namespace WelveLia.TaskMining.Orchestration;

/// <summary>Чистая функция миграции курированных имён кластеров со старой кластеризации на новую.</summary>
public static class ClusterNameMigrator
{
    /// <summary>
    /// Порог перетока курированного имени. Тексты старого кластера должны перетечь в один
    /// новый кластер с долей строго выше этого порога; иначе имя теряется.
    /// </summary>
    public const double MembershipThreshold = 0.5;

    /// <summary>
    /// Считает миграцию курированных имён. Для каждого старого кластера с курированным именем
    /// вхождения его текстов суммируются по новым кластерам. Лучший новый кластер (наибольшее
    /// число вхождений, при равенстве — меньший Id) становится целью, если его доля строго выше
    /// <see cref="MembershipThreshold"/>; иначе имя теряется. Если на один новый кластер
    /// претендуют несколько имён, его получает кандидат с наибольшей долей (при равенстве —
    /// с меньшим Id старого кластера), остальные теряют имя.
    /// </summary>
    /// <param name="oldClusterTexts">Старый Id кластера → его тексты с числом вхождений.</param>
    /// <param name="newTextToCluster">Текст → Id нового кластера.</param>
    /// <param name="curatedNames">Курированные имена: старый Id кластера → имя.</param>
    /// <returns>Результат для каждого курированного имени; новый кластер указан только у победителей.</returns>
    public static IReadOnlyList<ClusterNameMigrationResult> Compute(
        IReadOnlyDictionary<int, IReadOnlyDictionary<string, int>> oldClusterTexts,
        IReadOnlyDictionary<string, int> newTextToCluster,
        IReadOnlyDictionary<int, string> curatedNames)
    {
        // 1. Кандидаты: старый кластер, имя, лучший новый кластер и доля перетока.
        var candidates = new List<(int OldCluster, string Name, int NewCluster, double Share)>();
        // Lost names from the first pass are added here before any conflict winner, so the list is
        // not ordered by old cluster Id. Each curated name still gets exactly one entry.
        var results = new List<ClusterNameMigrationResult>();

        // 2a. Для каждого курированного имени ищется лучший новый кластер; без него имя сразу теряется.
        foreach (var (oldCluster, name) in curatedNames.OrderBy(pair => pair.Key))
        {
            // Старый кластер без текстов — имя теряется.
            if (!oldClusterTexts.TryGetValue(oldCluster, out var allOldTexts) || allOldTexts.Count == 0)
            {
                results.Add(new ClusterNameMigrationResult(oldCluster, name, null));
                continue;
            }

            // Суммы вхождений: всего и по каждому новому кластеру.
            var total = 0L;
            // Texts missing from the new clustering still count toward the total and dilute the
            // share. Example: A 5 → cluster 7, B 3 → cluster 8 and C 4 unmapped give 5 / 12 ≈
            // 0.42, so the name is lost. Sums are long so that adding many int counts cannot
            // overflow.
            var perNewCluster = new Dictionary<int, long>();
            foreach (var (text, occurrences) in allOldTexts)
            {
                total += occurrences;
                if (newTextToCluster.TryGetValue(text, out var newCluster))
                {
                    perNewCluster[newCluster] = perNewCluster.GetValueOrDefault(newCluster) + occurrences;
                }
            }

            // Нет вхождений или ни один текст не попал в новые кластеры — имя теряется.
            if (total == 0 || perNewCluster.Count == 0)
            {
                results.Add(new ClusterNameMigrationResult(oldCluster, name, null));
                continue;
            }

            // Лучший новый кластер; если его доля выше порога — кандидат.
            var top = perNewCluster.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key).First();
            var share = (double)top.Value / total;
            // A share of exactly 0.5 is lost. A passing share exceeds half, so the top cluster is
            // then unique, and the Id tie-break only matters for shares that fail.
            if (share > MembershipThreshold)
            {
                candidates.Add((oldCluster, name, top.Key, share));
            }
            else
            {
                results.Add(new ClusterNameMigrationResult(oldCluster, name, null));
            }
        }

        // 2b. Разрешение конфликтов: один новый кластер получает не более одного имени.
        foreach (var group in candidates.GroupBy(candidate => candidate.NewCluster))
        {
            // Наибольшая доля первой, при равенстве — меньший Id старого кластера.
            var ordered = group.OrderByDescending(candidate => candidate.Share)
                .ThenBy(candidate => candidate.OldCluster)
                .ToList();

            // Победитель забирает новый кластер.
            var winner = ordered[0];
            // Several old clusters can each move more than half their texts into the same new
            // cluster, so conflicts do occur.
            results.Add(new ClusterNameMigrationResult(winner.OldCluster, winner.Name, winner.NewCluster));

            // Остальные претенденты теряют имя.
            foreach (var loser in ordered.Skip(1))
            {
                results.Add(new ClusterNameMigrationResult(loser.OldCluster, loser.Name, null));
            }
        }

        return results;
    }
}

using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Жадное 1:1 сопоставление активностей лога с шагами карты по матрице семантического
/// сходства. Берёт пары в порядке убывания сходства при одном ограничении: каждое имя
/// лога и каждый шаг карты используются не больше одного раза.
/// </summary>
public static class GreedyMatcher
{
    /// <summary>
    /// Сопоставляет активности лога с шагами карты. Сочетания, сходство которых ниже
    /// <paramref name="minConfidence"/>, отбрасываются.
    /// </summary>
    /// <param name="miningActivities">Имена активностей из лога, по строкам матрицы.</param>
    /// <param name="mapSteps">Шаги генерируемой карты, по столбцам матрицы.</param>
    /// <param name="similarityMatrix">Матрица сходства (0..1), размер — строки на столбцы.</param>
    public static IReadOnlyList<EntityMatch> Match(
        IReadOnlyList<string> miningActivities,
        IReadOnlyList<ProcessStepRef> mapSteps,
        double[,] similarityMatrix,
        double minConfidence = 0.5)
    {
        // If either list is empty, no matches are returned and the matrix size is not checked.
        if (miningActivities.Count == 0 || mapSteps.Count == 0)
        {
            return Array.Empty<EntityMatch>();
        }

        if (similarityMatrix.GetLength(0) != miningActivities.Count
            || similarityMatrix.GetLength(1) != mapSteps.Count)
        {
            throw new ArgumentException(
                $"Размер матрицы [{similarityMatrix.GetLength(0)}x{similarityMatrix.GetLength(1)}] " +
                $"не совпадает с входными данными [{miningActivities.Count}x{mapSteps.Count}]");
        }

        var candidates = new List<(int ActivityIndex, int StepIndex, double Similarity)>();
        for (var activityIndex = 0; activityIndex < miningActivities.Count; activityIndex++)
        {
            for (var stepIndex = 0; stepIndex < mapSteps.Count; stepIndex++)
            {
                var similarity = similarityMatrix[activityIndex, stepIndex];
                // A pair exactly at minConfidence is kept. Pairs below it are never considered, so
                // a row or column with only weak pairs stays unmatched.
                if (similarity >= minConfidence)
                {
                    candidates.Add((activityIndex, stepIndex, similarity));
                }
            }
        }

        // List.Sort is not stable, so among equal similarities the pair that wins is not fixed by
        // matrix order.
        candidates.Sort((left, right) => right.Similarity.CompareTo(left.Similarity));

        var usedActivities = new HashSet<int>();
        var usedSteps = new HashSet<int>();
        var matches = new List<EntityMatch>();

        foreach (var (activityIndex, stepIndex, similarity) in candidates)
        {
            // The highest pair claims its row and its column first. Example: A–X 0.9, A–Y 0.8, B–X
            // 0.85 gives only A–X, and B stays unmatched even though B–X plus A–Y would match
            // both.
            if (usedActivities.Contains(activityIndex) || usedSteps.Contains(stepIndex))
            {
                continue;
            }

            usedActivities.Add(activityIndex);
            usedSteps.Add(stepIndex);
            matches.Add(new EntityMatch(
                miningActivities[activityIndex],
                mapSteps[stepIndex].Name,
                mapSteps[stepIndex].NodeId,
                similarity));
        }

        matches.Sort((left, right) => right.Confidence.CompareTo(left.Confidence));
        return matches;
    }
}

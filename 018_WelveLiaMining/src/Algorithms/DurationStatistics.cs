namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Параметрическая статистика длительностей: среднее, стандартное отклонение и процентиль
/// линейной интерполяции. Чистые функции без зависимостей от лога и карты — переиспользуются
/// и для прогноза о новом кейсе, и для поиска аномалий в исторических кейсах.
/// </summary>
public static class DurationStatistics
{
    /// <summary>Считает среднее и стандартное отклонение значений (по генеральной совокупности).</summary>
    public static DurationStats Calculate(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            return new DurationStats(0, 0);
        }

        var mean = values.Average();
        if (values.Count == 1)
        {
            return new DurationStats(mean, 0);
        }

        // This is population variance (divide by n, not n − 1). Example: {2, 4} gives mean 3,
        // variance 1, deviation 1.
        var variance = values.Average(value => (value - mean) * (value - mean));
        return new DurationStats(mean, Math.Sqrt(variance));
    }

    /// <summary>
    /// Стандартная оценка (Z-score): на сколько стандартных отклонений значение выше или
    /// ниже среднего. При нулевом отклонении (все значения равны) возвращает 0.
    /// </summary>
    public static double ZScore(double value, DurationStats stats)
    {
        return stats.StandardDeviation == 0 ? 0 : (value - stats.Mean) / stats.StandardDeviation;
    }

    /// <summary>
    /// Значение по процентилю линейной интерполяции. Вход должен быть отсортирован по
    /// возрастанию (проверяется только непустота); процентиль <paramref name="percentile"/> — 0..100.
    /// </summary>
    public static double AtPercentile(IReadOnlyList<double> sortedValues, double percentile)
    {
        if (sortedValues.Count == 0)
        {
            return 0;
        }

        if (sortedValues.Count == 1)
        {
            return sortedValues[0];
        }

        // Percentile must be within 0..100, or the indexes fall outside the list. Example: 5
        // values at percentile 90 give target 3.6, so the result is v[3] + 0.6·(v[4] − v[3]).
        var target = percentile / 100.0 * (sortedValues.Count - 1);
        var lower = (int)Math.Floor(target);
        // At percentile 100 the target is the last index, fraction is 0, and upper is clamped to
        // that same index.
        var upper = Math.Min(lower + 1, sortedValues.Count - 1);
        var fraction = target - lower;

        return sortedValues[lower] + fraction * (sortedValues[upper] - sortedValues[lower]);
    }
}

/*
 * Checks a ControlParams record before it is written, testing its eight fields in declaration
 * order and adding one message for each field out of range. Each check is independent, so a record
 * with several bad fields gets several messages, and nothing throws. Every double field is first
 * passed through double.IsFinite, because NaN compares false with every bound and would otherwise
 * pass.
 */
namespace WelveLia.TaskMining.Orchestration;

/// <summary>
/// Проверка диапазонов управляющих параметров при записи: конечность чисел и допустимые границы.
/// </summary>
public static class ControlParamsValidator
{
    /// <summary>
    /// Сообщения об ошибках в порядке полей, пустой список — набор корректен.
    /// </summary>
    public static IReadOnlyList<string> Validate(ControlParams parameters)
    {
        var errors = new List<string>();

        // The interval is open at zero: 0 and 1.5 fail, while 0.25 and 1.0 pass.
        if (!double.IsFinite(parameters.ClusterRepairLetterCap)
            || parameters.ClusterRepairLetterCap <= 0 || parameters.ClusterRepairLetterCap > 1)
        {
            errors.Add("колпак кластера должен быть в диапазоне (0, 1]");
        }

        if (parameters.ClusterLetterMinOccurrences < 1)
        {
            errors.Add("мин. вхождений кластера должно быть ≥ 1");
        }

        // Минимальная поддержка операций — доля в диапазоне [0, 1); 0 — порог по правилу.
        if (!double.IsFinite(parameters.MinePatternsMinSupport)
            || parameters.MinePatternsMinSupport < 0 || parameters.MinePatternsMinSupport >= 1)
        {
            errors.Add("min_support операций должен быть в диапазоне [0, 1); 0 — порог по правилу");
        }

        if (parameters.EpisodesGTimeSeconds < 1)
        {
            errors.Add("g_time_seconds должен быть ≥ 1");
        }

        // This check has only a lower bound, so any finite value from 0 upward, such as 3.7,
        // passes.
        if (!double.IsFinite(parameters.EpisodesAffinityThreshold)
            || parameters.EpisodesAffinityThreshold < 0)
        {
            errors.Add("affinity_threshold должен быть ≥ 0");
        }

        if (!double.IsFinite(parameters.EpisodesClusterThreshold)
            || parameters.EpisodesClusterThreshold <= 0 || parameters.EpisodesClusterThreshold > 1)
        {
            errors.Add("cluster_threshold должен быть в диапазоне (0, 1]");
        }

        // Example: 1 fails and 2 passes.
        if (parameters.EpisodesMinSupport < 2)
        {
            errors.Add("min_support эпизодов должен быть ≥ 2");
        }

        if (!double.IsFinite(parameters.EpisodesMinCoherence)
            || parameters.EpisodesMinCoherence < 0 || parameters.EpisodesMinCoherence > 1)
        {
            errors.Add("min_coherence должен быть в диапазоне [0, 1]");
        }

        // An empty list means every field passed.
        return errors;
    }
}

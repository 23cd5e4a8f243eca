using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Детерминированное 1:1 сопоставление активностей лога с шагами карты по нормализованному
/// имени (нижний регистр, схлопнутые пробелы) без нечёткости: совпавшие имена — уверенность
/// 1.0, остальные остаются несопоставленными.
/// </summary>
public static class ExactNameMatcher
{
    /// <summary>Сопоставляет активности лога, имена которых после нормализации совпадают с именами шагов карты.</summary>
    public static IReadOnlyList<EntityMatch> Match(
        IReadOnlyList<string> miningActivities,
        IReadOnlyList<ProcessStepRef> mapSteps)
    {
        if (miningActivities.Count == 0 || mapSteps.Count == 0)
        {
            return Array.Empty<EntityMatch>();
        }

        var stepsByName = new Dictionary<string, ProcessStepRef>();
        foreach (var step in mapSteps)
        {
            var normalized = Normalize(step.Name);
            if (normalized.Length > 0)
            {
                // TryAdd keeps the first step for a repeated normalized name, so later steps with
                // that name are never matched.
                stepsByName.TryAdd(normalized, step);
            }
        }

        var used = new HashSet<Guid>();
        var matches = new List<EntityMatch>();
        foreach (var activity in miningActivities)
        {
            var normalized = Normalize(activity);
            if (normalized.Length > 0
                && stepsByName.TryGetValue(normalized, out var step)
                && used.Add(step.NodeId))
            {
                matches.Add(new EntityMatch(activity, step.Name, step.NodeId, 1.0));
            }
        }

        return matches;
    }

    private static string Normalize(string value)
    {
        // A null separator splits on any whitespace. Example: "  Approve   Order " becomes
        // "approve order".
        return string.Join(' ', value.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
    }
}

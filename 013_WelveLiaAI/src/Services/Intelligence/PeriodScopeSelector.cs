/*
 * Filters cases by how their first and last timestamps fall within a window. Example: a case
 * spanning 09:00–11:00 against the window 10:00–12:00 passes Overlap and Finish but fails Start
 * and Case.
 */
using WelveLia.AI.Models.Ocel;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

public static class PeriodScopeSelector
{
    /// <summary>
    /// Both window bounds are inclusive. Any unlisted mode matches every case.
    /// </summary>
    public static bool Matches(DateTime min, DateTime max, DateTime from, DateTime to, PeriodScopeMode mode) =>
        mode switch
        {
            PeriodScopeMode.Case => min >= from && max <= to,
            PeriodScopeMode.Overlap => min <= to && max >= from,
            PeriodScopeMode.Start => min >= from && min <= to,
            PeriodScopeMode.Finish => max >= from && max <= to,
            _ => true,
        };

    public static IReadOnlyList<string> Select(
        IReadOnlyList<OcelCaseBounds> candidates, DateTime from, DateTime to, PeriodScopeMode mode)
    {
        // Candidate order is kept.
        var caseIds = new List<string>(candidates.Count);
        foreach (var c in candidates)
        {
            if (Matches(c.MinTimestamp, c.MaxTimestamp, from, to, mode))
            {
                caseIds.Add(c.CaseId);
            }
        }

        return caseIds;
    }
}

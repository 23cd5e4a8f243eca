/*
 * Merges three ranked integer sources into at most 25 distinct picks, keeping them in the order
 * they were taken. A first phase interleaves the duration, routine and portfolio lists up to the
 * quotas of 8, 8 and 9. A second phase then keeps cycling through all three sources until 25 picks
 * are made or none can supply a new value. A shared set drops duplicates across all sources.
 */
namespace WelveLia.Services.TaskMining;

internal static class OptimizationCandidateSelector
{
    private const int CandidateLimit = 25;
    private const int DurationQuota = 8;
    private const int RoutineQuota = 8;
    private const int PortfolioQuota = 9;
    private const int MinimumObservedDays = 5;

    public static int[] Select(
        IReadOnlyList<int> duration,
        IReadOnlyList<int> routine,
        IReadOnlyList<IReadOnlyList<int>> portfolios)
    {
        var selected = new HashSet<int>();
        var result = new List<int>(CandidateLimit);
        var portfolioPositions = new int[portfolios.Count];
        var nextPortfolio = 0;
        int durationPosition = 0, routinePosition = 0;
        for (var step = 0; step < Math.Max(DurationQuota, Math.Max(RoutineQuota, PortfolioQuota)); step++)
        {
            if (step < DurationQuota)
                Take(duration, ref durationPosition);
            if (step < RoutineQuota)
                Take(routine, ref routinePosition);
            if (step < PortfolioQuota)
                TakePortfolio();
        }
        // A source that ran short in the first phase leaves room that the others fill here.
        while (result.Count < CandidateLimit)
        {
            var progressed = Take(duration, ref durationPosition);
            if (result.Count < CandidateLimit)
                progressed |= Take(routine, ref routinePosition);
            if (result.Count < CandidateLimit)
                progressed |= TakePortfolio();
            if (!progressed)
                break;
        }
        return result.ToArray();

        // Duplicates are skipped within the same call, so this returns false only once the list is
        // exhausted.
        bool Take(IReadOnlyList<int> candidates, ref int position)
        {
            while (position < candidates.Count)
            {
                var candidate = candidates[position++];
                if (!selected.Add(candidate))
                    continue;
                result.Add(candidate);
                return true;
            }
            return false;
        }

        bool TakePortfolio()
        {
            // Each call tries every portfolio at most once, starting after the last one tried;
            // with no portfolios it returns false.
            for (var attempt = 0; attempt < portfolios.Count; attempt++)
            {
                var index = nextPortfolio;
                nextPortfolio = (nextPortfolio + 1) % portfolios.Count;
                if (Take(portfolios[index], ref portfolioPositions[index]))
                    return true;
            }
            return false;
        }
    }
}

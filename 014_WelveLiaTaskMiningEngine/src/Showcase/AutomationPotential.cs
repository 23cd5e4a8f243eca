namespace WelveLia.TaskMining.Engine.Showcase;

/// <summary>Window-level automation potential — showcase-only.</summary>
internal static class AutomationPotential
{
    /// <summary>Fraction of a set's operation-window event positions where the user spoke.</summary>
    /// <param name="windowsByTrace">The set's operations, each with its per-trace event-index windows (ascending).</param>
    /// <param name="speakingByTrace">Per-trace per-event speaking flag (user has said the event's unique text).</param>
    /// <returns>The transparency proportion in [0, 1]: total speaking event positions over total window positions, or 0 when the set has no window positions.</returns>
    public static double WindowTransparency(IReadOnlyList<(long TraceId, IReadOnlyList<WelveLia.TaskMining.Engine.Operations.EventWindow> Windows)> windowsByTrace, IReadOnlyDictionary<long, bool[]> speakingByTrace)
    {
        long total = 0;
        long speaking = 0;
        foreach ((long traceId, IReadOnlyList<WelveLia.TaskMining.Engine.Operations.EventWindow> windows) in windowsByTrace)
        {
            // A trace missing from speakingByTrace counts all of its positions as non-speaking,
            // but they still add to the total.
            bool[] flags = speakingByTrace.TryGetValue(traceId, out bool[]? found) ? found : [];
            foreach (WelveLia.TaskMining.Engine.Operations.EventWindow window in windows)
            {
                // Both ends are inclusive. Example: window 4..6 adds 3 positions.
                total += window.LastEvent - window.FirstEvent + 1;
                for (int position = window.FirstEvent; position <= window.LastEvent; position++)
                {
                    // Positions outside the flags array count toward the total but never as
                    // speaking.
                    if (position >= 0 && position < flags.Length && flags[position])
                    {
                        speaking++;
                    }
                }
            }
        }

        // No window positions gives 0 rather than dividing by zero. Example: 3 speaking positions
        // out of 12 gives 0.25.
        return total <= 0 ? 0d : (double)speaking / total;
    }

    /// <summary>The integer score 0..100 (rounded half-to-even) of transparent seconds relative to the dataset maximum.</summary>
    /// <param name="transparentSeconds">Sum of the set's operations' per-occurrence durations-not-in-speaking-spans.</param>
    /// <param name="maxTransparentSeconds">Dataset max of <c>max(transparentSeconds, 0)</c> (clamped at 0) over all sets (fold in floatOrder).</param>
    /// <returns>0 when <c>maxTransparentSeconds &lt;= 0 || transparentSeconds &lt;= 0</c>, else <c>round(100 * min(transparentSeconds / maxTransparentSeconds, 1))</c>.</returns>
    public static int Score(double transparentSeconds, double maxTransparentSeconds) => maxTransparentSeconds <= 0d || transparentSeconds <= 0d ? 0 : (int)Math.Round(100d * Math.Min(transparentSeconds / maxTransparentSeconds, 1d), MidpointRounding.ToEven);
}

namespace WelveLia.TaskMining.Read;

public static class ObjectFteCalculator
{
    // Full working day (8h) used as the single-FTE reference.
    // FTE = (totalTimeS / workingDays) / FullWorkdaySeconds
    private const double FullWorkdaySeconds = 8 * 3600;

    public static double Fte(double totalSeconds, int workingDays)
    {
        // Non-positive time or days give 0, avoiding division by zero; 144000 s over 5 days gives
        // 1.0 FTE.
        if (totalSeconds <= 0 || workingDays <= 0) return 0;
        return totalSeconds / workingDays / FullWorkdaySeconds;
    }
}

/*
 * Combines three complexity signals, each scaled against its own maximum, into one 0 to 100 score,
 * and sorts scores into three bands.
 */
namespace WelveLia.TaskMining.Read;

public static class ComplexityCalculator
{
    private const int LowUpperBound = 33;
    private const int MediumUpperBound = 66;

    public static int Score(ComplexitySignals signals, ComplexitySignals maxima)
    {
        // Each ratio is capped at 1 before averaging. For example, ratios 0.5, 1 and 0 average to
        // 0.5, which gives a score of 50.
        var normalized = (
            Normalize(signals.Length, maxima.Length) +
            Normalize(signals.Variants, maxima.Variants) +
            Normalize(signals.Diversity, maxima.Diversity)) / 3d;
        return (int)Math.Round(normalized * 100d);
    }

    /// <summary>
    /// The bounds are inclusive, so 33 is Low, 34 is Medium and 67 is High.
    /// </summary>
    public static ComplexityBand BandOf(int score) =>
        score <= LowUpperBound ? ComplexityBand.Low :
        score <= MediumUpperBound ? ComplexityBand.Medium :
        ComplexityBand.High;

    private static double Normalize(double value, double max) =>
        value <= 0 || max <= 0 ? 0 : Math.Min(value / max, 1d);
}

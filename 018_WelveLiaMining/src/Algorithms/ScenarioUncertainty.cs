namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Monte-Carlo sampling helpers that turn the deterministic what-if
/// projections into P10/P50/P90 bands. Distributions are pragmatic
/// engineering choices (uniform / triangular) — not statistical theory —
/// so "round to one decimal" stays honest about the precision.
/// </summary>
public static class ScenarioUncertainty
{
    public sealed record Band(double P10, double P50, double P90);

    /// <summary>
    /// Draws <paramref name="draws"/> samples of the statistic and returns the
    /// 10/50/90 percentiles.
    /// </summary>
    public static Band Estimate(int draws, int seed, Func<Random, double> sampleStatistic)
    {
        // Zero or negative draws give an all-zero band instead of throwing.
        if (draws <= 0) return new Band(0, 0, 0);

        // A fixed seed makes the band repeatable for the same seed and statistic.
        var random = new Random(seed);
        var samples = new double[draws];
        for (var i = 0; i < draws; i++) samples[i] = sampleStatistic(random);
        // Percentile reads by position, so the samples must be in ascending order.
        Array.Sort(samples);

        return new Band(
            Math.Round(Percentile(samples, 0.10), 1),
            Math.Round(Percentile(samples, 0.50), 1),
            Math.Round(Percentile(samples, 0.90), 1));
    }

    /// <summary>
    /// Triangular distribution inverse-CDF; the mode is clamped into
    /// the min/max bounds.
    /// </summary>
    public static double TriangularSample(Random random, double min, double mode, double max)
    {
        // A zero-width or inverted range returns min without drawing from the generator.
        if (max <= min) return min;
        var clampedMode = Math.Clamp(mode, min, max);
        var u = random.NextDouble();
        // fc is the CDF value at the mode. With min 0, mode 2, max 10, fc is 0.2, and u = 0.1
        // gives sqrt(0.1*10*2) ≈ 1.41.
        var fc = (clampedMode - min) / (max - min);
        return u < fc
            ? min + Math.Sqrt(u * (max - min) * (clampedMode - min))
            : max - Math.Sqrt((1 - u) * (max - min) * (max - clampedMode));
    }

    public static int[] BootstrapIndices(Random random, int count)
    {
        var indices = new int[count];
        // Sampling is with replacement, so indices can repeat and some can be left out.
        for (var i = 0; i < count; i++) indices[i] = random.Next(count);
        return indices;
    }

    private static double Percentile(IReadOnlyList<double> sortedAscending, double percentile)
    {
        if (sortedAscending.Count == 0) return 0;
        if (sortedAscending.Count == 1) return sortedAscending[0];
        // Linear interpolation between ranks. With 10 samples, P10 sits at index 0.9, giving
        // 0.1*s[0] + 0.9*s[1].
        var index = percentile * (sortedAscending.Count - 1);
        var lo = (int)Math.Floor(index);
        var hi = (int)Math.Ceiling(index);
        if (lo == hi) return sortedAscending[lo];
        var frac = index - lo;
        return sortedAscending[lo] * (1 - frac) + sortedAscending[hi] * frac;
    }
}

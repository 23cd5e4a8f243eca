namespace WelveLia.TaskMining.Read;

/// <summary>
/// The variant-automation-potential score — pure domain math
/// (<c>fn_automation_potential</c>). A 0..100 ranking of how much a <c>PathSignature</c> variant is
/// worth automating OR testing as an automation target, weighting total 7-counting busy time (0.4),
/// session support (0.2), the worst 8-counting repetition (0.2), and length sweet spot (0.2).
/// </summary>
/// <remarks>
/// Log-normalised against caller-supplied population maxima (so the score is comparable within one
/// analytics run, not absolutely across corpora) — byte-parallel with the SQL function so the DB
/// rollup equivalence test (a later PM retrofit slice) can assert equality. No Clock watermark:
/// bounded percentages, integer scaling, default <c>Math.Round</c> for the seam.
/// </remarks>
public static class AutomationPotential
{
    /// <summary>
    /// The first four weights sum to 1.0, so raw stays within 0..1 before scaling.
    /// </summary>
    private const double WeightTotalTime = 0.4, WeightSupport = 0.2, WeightRepetition = 0.2, WeightLength = 0.2, WeightConcentration = 0.15;
    private const int SweetSpotLow = 7, SweetSpotHigh = 10;
    private const double SweetSpotSigma = 3.0;

    /// <summary>
    /// A zero or negative value or max yields 0, and values above max cap at 1. For example, value
    /// 99 with max 999 gives ln 100 / ln 1000 ≈ 0.667.
    /// </summary>
    private static double LogNorm(double value, double max) =>
        value <= 0 || max <= 0 ? 0 : Math.Min(Math.Log(1 + value) / Math.Log(1 + max), 1.0);

    /// <summary>Gaussian around [<see cref="SweetSpotLow"/>,<see cref="SweetSpotHigh"/>], σ=<see cref="SweetSpotSigma"/>,
    /// clamped [0,1]; 0 for length &lt;=0.</summary>
    private static double LengthSweetSpot(int length)
    {
        if (length <= 0) return 0;
        if (length >= SweetSpotLow && length <= SweetSpotHigh) return 1.0;
        var d = length < SweetSpotLow ? SweetSpotLow - length : length - SweetSpotHigh;
        // The falloff is symmetric, so lengths 4 and 13 are both 3 outside the range and both give
        // exp(-0.5) ≈ 0.61.
        return Math.Exp(-(d * d) / (2.0 * SweetSpotSigma * SweetSpotSigma));
    }

    /// <summary>The 0..100 automation-potential score for a variant. <paramref name="totalDurationS"/>
    /// is the weighted 7-counting total busy seconds (NOT the per-session avg). <paramref name="targetConcentration"/>
    /// (the share of this variant's repetition in a named repetitive target's actvities) adds the concentration
    /// term: when supplied the first four weights are damped by <c>0.85</c> and the concentration weight <c>0.15</c> is added
    /// (weights sum to 1); null/absent → the original 4-weight formula, byte-parallel with the SQL function.</summary>
    public static int Score(
        int length, long support, long repetitionTotal, double totalDurationS,
        long maxSupport, long maxRepetitionTotal, double maxTotalDurationS,
        double? targetConcentration = null)
    {
        var raw = (WeightTotalTime * LogNorm(totalDurationS, maxTotalDurationS))
                + (WeightSupport * LogNorm(support, maxSupport))
                + (WeightRepetition * LogNorm(repetitionTotal, maxRepetitionTotal))
                + (WeightLength * LengthSweetSpot(length));
        // The 0.85 damping keeps the weights summing to 1 once the 0.15 concentration term is
        // added.
        if (targetConcentration is { } c)
            raw = 0.85 * raw + WeightConcentration * c;
        // Default Math.Round rounds midpoints to even, so a raw of 0.125 scores 12, not 13.
        // Keeping the default matters for staying byte-parallel with the SQL function.
        return (int)Math.Round(raw * 100.0);
    }
}

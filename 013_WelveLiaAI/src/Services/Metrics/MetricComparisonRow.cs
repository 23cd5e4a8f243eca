namespace WelveLia.AI.Services.Metrics;

/// <summary>
/// One row per distinct dimension key, taken from the union of both cohorts.
/// </summary>
/// <param name="DimensionKey">Null for the unresolved bucket.</param>
/// <param name="ValueA">Zero (with a null sample size) when the key exists only in cohort B.</param>
/// <param name="ValueB">Zero (with a null sample size) when the key exists only in cohort A.</param>
/// <param name="SampleSizeA">Null when the key is missing from cohort A.</param>
/// <param name="SampleSizeB">Null when the key is missing from cohort B.</param>
public sealed record MetricComparisonRow(
    string? DimensionKey,
    double ValueA,
    double ValueB,
    double? SampleSizeA = null,
    double? SampleSizeB = null)
{
    /// <summary>
    /// Below this sample size on either cohort the row is flagged as statistically weak.
    /// </summary>
    public const int WeakSampleThreshold = 30;

    /// <summary>
    /// B − A in the measure's units. A key missing on one side counts that side as 0, so the delta
    /// equals the other side's value. Example: A = 40, B = 50 gives 10, a 25% relative change.
    /// </summary>
    public double AbsoluteDelta => ValueB - ValueA;

    /// <summary>
    /// (B − A) / A × 100. Zero when <see cref="ValueA"/> is zero, because no percentage can be
    /// computed; check <see cref="BaselineZero"/> first.
    /// </summary>
    public double RelativeDeltaPercent => ValueA == 0
        ? 0d
        : (ValueB - ValueA) * 100.0d / ValueA;

    /// <summary>
    /// True when <see cref="ValueA"/> is zero, so <see cref="RelativeDeltaPercent"/> is not meaningful
    /// and the caller should show the absolute delta instead.
    /// </summary>
    public bool BaselineZero => ValueA == 0;

    /// <summary>
    /// A null sample size never flags a row by itself. Sizes 12 and null make the row weak; null
    /// and null do not.
    /// </summary>
    public bool IsStatisticallyWeak =>
        (SampleSizeA is { } sampleSizeA && sampleSizeA < WeakSampleThreshold)
        || (SampleSizeB is { } sampleSizeB && sampleSizeB < WeakSampleThreshold);
}

/*
 * Estimates how much of a target activity's change in average time can be attributed to the change
 * itself. Estimate returns NotMeasurable when the target is missing from either period. Otherwise
 * it compares the target's change with the changes of other activities present in both periods.
 * The mean and the median of those control changes each give one DiD estimate, and the reported
 * effect is their median. The spread and agreement of the estimates set the direction and the
 * confidence.
 */
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.Causal;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Differences-in-differences estimate of the causal effect of changing one activity.
///
/// Let Δ_e = M[e, baseline] − M[e, outcome] be how much the average time spent in
/// activity e changed between the baseline and outcome periods. The naive change at
/// the edited activity is Δ_target; part of it is usually a common trend (every
/// activity got faster/slower), which shows up in the controls. The effect attributable
/// to the change is Δ_target minus the typical control change.
/// </summary>
public static class CausalEffectEstimator
{
    /// <summary>
    /// The significance threshold is the larger of 0.01 h and 5% of the baseline time. For example,
    /// a baseline of 10 h gives 0.5 h.
    /// </summary>
    private const double RelativeThreshold = 0.05;
    private const double MinThreshold = 0.01;

    public static CausalEffectResult Estimate(
        string targetActivity,
        IReadOnlyDictionary<string, double> baselineSojournByActivity,
        IReadOnlyDictionary<string, double> outcomeSojournByActivity)
    {
        if (!baselineSojournByActivity.TryGetValue(targetActivity, out var before)
            || !outcomeSojournByActivity.TryGetValue(targetActivity, out var after))
        {
            return CausalEffectResult.NotMeasurable(targetActivity);
        }

        // A positive value means the target activity got shorter.
        var naive = before - after;

        // Only activities present in both periods serve as controls. The target itself is
        // excluded.
        var controlChanges = baselineSojournByActivity
            .Where(pair => pair.Key != targetActivity && outcomeSojournByActivity.ContainsKey(pair.Key))
            .Select(pair => pair.Value - outcomeSojournByActivity[pair.Key])
            .ToList();

        var estimates = new List<CausalEstimate>
        {
            new("naive", Round(naive))
        };

        var didEstimates = new List<double>();
        // Without controls the common trend stays 0, and the evidence still reports that 0.
        var commonTrend = 0d;

        if (controlChanges.Count > 0)
        {
            commonTrend = controlChanges.Average();
            var medianChange = Median(controlChanges);
            var didMean = naive - commonTrend;
            var didMedian = naive - medianChange;

            estimates.Add(new CausalEstimate("did-mean", Round(didMean)));
            estimates.Add(new CausalEstimate("did-median", Round(didMedian)));
            didEstimates.Add(didMean);
            didEstimates.Add(didMedian);
        }

        // With two estimates, the median is their average. For example, naive 3 with controls [1,
        // 1, 4] gives a mean of 2 and a median of 1, so the DiD estimates are 1 and 2 and the
        // effect is 1.5.
        var effect = didEstimates.Count > 0 ? Median(didEstimates) : naive;
        var candidates = didEstimates.Count > 0 ? didEstimates : new List<double> { naive };

        var threshold = Math.Max(MinThreshold, RelativeThreshold * Math.Abs(before));
        var anyImproved = candidates.Any(value => value > threshold);
        var anyWorsened = candidates.Any(value => value < -threshold);
        // The result is conflicting when one estimate clears +threshold and another falls below
        // −threshold, and the direction then becomes uncertain.
        var conflicting = anyImproved && anyWorsened;

        var direction = conflicting
            ? "uncertain"
            : effect > threshold ? "improved" : effect < -threshold ? "worsened" : "unchanged";

        var spread = didEstimates.Count > 0 ? didEstimates.Max() - didEstimates.Min() : 0d;
        // Confidence is low when there are no controls or the estimates conflict. It is high when
        // there are at least two controls and the spread is at most max(0.01, half of |effect|);
        // in the example above, a spread of 1 against 0.75 gives medium.
        var confidence = controlChanges.Count == 0 || conflicting
            ? "low"
            : controlChanges.Count >= 2 && spread <= Math.Max(MinThreshold, 0.5 * Math.Abs(effect))
                ? "high"
                : "medium";

        var evidence = new List<ValueEvidenceItem>
        {
            new("Целевой этап: было → стало", $"{Round(before)} → {Round(after)} ч"),
            new("Наивное улучшение", $"{Round(naive)} ч"),
            new("Общий тренд (контроли)", $"{Round(commonTrend)} ч"),
            new("Приписываемый эффект (DiD)", $"{Round(effect)} ч"),
            new("Контрольных этапов", controlChanges.Count.ToString())
        };

        return new CausalEffectResult(
            targetActivity,
            Round(before),
            Round(after),
            Round(naive),
            Round(commonTrend),
            Round(effect),
            direction,
            confidence,
            estimates,
            evidence);
    }

    /// <summary>
    /// An empty list gives 0, and an even count averages the two middle values.
    /// </summary>
    private static double Median(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            return 0d;
        }

        var sorted = values.OrderBy(value => value).ToList();
        var mid = sorted.Count / 2;

        return sorted.Count % 2 == 1
            ? sorted[mid]
            : (sorted[mid - 1] + sorted[mid]) / 2d;
    }

    private static double Round(double value)
    {
        return Math.Round(value, 1);
    }
}

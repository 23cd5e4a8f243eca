/*
 * Records for a causal-effect result on one target activity: before and after values, several
 * deltas, a verdict, a confidence level, per-method estimates and evidence.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace WelveLia.Mining.Models.Causal;

/// <summary>
/// Оценка разницы между targetBefore и targetAfter с нескольких сторон.
/// </summary>
public sealed record CausalEffectResult(
    string TargetActivity,
    double TargetBefore,
    double TargetAfter,
    double NaiveDelta,
    double ControlTrendDelta,
    double AttributableDelta,
    string Verdict,
    string Confidence,
    IReadOnlyList<CausalEstimate> Estimates,
    IReadOnlyList<ValueEvidenceItem> Evidence)
{
    /// <summary>
    /// Builds the result used when no slice has target data: all numbers zero, verdict
    /// "not-measurable", confidence "low", no estimates and one evidence item.
    /// </summary>
    public static CausalEffectResult NotMeasurable(string targetActivity)
        => new(targetActivity, 0d, 0d, 0d, 0d, 0d, "not-measurable", "low",
            Array.Empty<CausalEstimate>(),
            [new ValueEvidenceItem("Причина", "нет данных по целевому этапу в одном из срезов")]);
}

public sealed record CausalEstimate(
    string Method,
    double Delta);

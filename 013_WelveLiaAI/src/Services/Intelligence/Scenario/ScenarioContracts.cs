/*
 * Immutable records carry a what-if scenario's outcome: how reliable it is, a waterfall of signed
 * cycle-time contributions, and a full result that bundles mechanics, behavior, graph diff, case
 * counts, narration, evidence and projected traces. Static Unknown and Empty instances give shared
 * defaults for the no-data case.
 */
using static WelveLia.Mining.Algorithms.ScenarioUncertainty;
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.WhatIf;

namespace WelveLia.AI.Services.Intelligence.Scenario;

/// <summary>Насколько выводы опираются на данные, а не на предположения.</summary>
public sealed record ScenarioReliability(
    bool Sufficient,
    bool Stable,
    double LeadMedianBeforeHours,
    double LeadMedianAfterHours,
    double DriftPercent,
    string Note)
{
    /// <summary>
    /// Both flags are false and every number is zero, so nothing here is reported as sufficient or
    /// stable; the getter returns one instance on every access.
    /// </summary>
    public static ScenarioReliability Unknown { get; } = new(false, false, 0, 0, 0, "");
}

/// <summary>Пункт waterfall: слагаемое суммы «что ушло/добавилось во времени цикла».</summary>
public sealed record ScenarioWaterfallItem(string Label, double DeltaHours, bool IsAssumption);

/// <summary>Полный результат сценария, который уходит в ответ пользователю.</summary>
public sealed record ScenarioResult(
    ScenarioMechanics Mechanics,
    ScenarioBehavior Behavior,
    ScenarioReliability Reliability,
    DfgDiff GraphDiff,
    IReadOnlyList<ScenarioWaterfallItem> Waterfall,
    int BaselineCaseCount,
    int AffectedCaseCount,
    string Narration,
    IReadOnlyList<ValueEvidenceItem> Evidence,
    IReadOnlyList<EventTrace> ProjectedTraces)
{
    /// <summary>
    /// Zero metrics, counts and empty collections, with a narration saying the intervention affects
    /// nothing because the transition does not occur in the chosen period.
    /// </summary>
    public static ScenarioResult Empty { get; } = new(
        new ScenarioMechanics(WhatIfMetrics.Zero, WhatIfMetrics.Zero, 0d, new Band(0, 0, 0), 0),
        ScenarioBehavior.None,
        ScenarioReliability.Unknown,
        new DfgDiff(Array.Empty<DfgDiffNode>(), Array.Empty<DfgDiffEdge>()),
        Array.Empty<ScenarioWaterfallItem>(),
        0,
        0,
        "Интервенция ни на что не влияет: переход не встречается в выбранном периоде.",
        Array.Empty<ValueEvidenceItem>(),
        Array.Empty<EventTrace>());
}

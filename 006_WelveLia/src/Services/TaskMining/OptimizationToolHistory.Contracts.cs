/*
 * Immutable records that carry generated optimization hypotheses and per-operation activity
 * statistics, with equality by value and no behaviour of their own.
 */
namespace WelveLia.Services.TaskMining;

public sealed record GeneratedOptimizationHypotheses(
    IReadOnlyList<GeneratedOptimizationHypothesis> Items);

/// <summary>
/// OperationIds links a hypothesis to operations by integer id; WorkloadDirection may be left out
/// and is then null.
/// </summary>
public sealed record GeneratedOptimizationHypothesis(
    string Title,
    string Kind,
    string Summary,
    IReadOnlyList<string> Reasoning,
    IReadOnlyList<string> NextSteps,
    IReadOnlyList<string> Limitations,
    IReadOnlyList<int> OperationIds,
    string? WorkloadDirection = null);

/// <summary>
/// Four occurrence counts sit beside median durations and switch figures, with nested app,
/// transition and example lists.
/// </summary>
public sealed record OptimizationOperationActivity(
    int TotalOccurrences,
    int SampledOccurrences,
    int MatchedOccurrences,
    int AnalyzedOccurrences,
    double MinimumCoveragePercent,
    double MedianWindowSeconds,
    double MedianCoveredSeconds,
    int OccurrencesWithSwitches,
    double MedianSwitches,
    IReadOnlyList<OptimizationActivityApp> Apps,
    IReadOnlyList<OptimizationActivityTransition> Transitions,
    IReadOnlyList<OptimizationActivityExample> Examples);

public sealed record OptimizationActivityApp(
    string Name,
    int Occurrences,
    double MedianSecondsWhenPresent);

/// <summary>
/// Counts how often a From-to-To pair occurred.
/// </summary>
public sealed record OptimizationActivityTransition(
    string From,
    string To,
    int Occurrences);

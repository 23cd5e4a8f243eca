/*
 * Immutable records that carry task-mining optimization data, namely operations, evidence of how
 * their occurrences spread across performers, and proposals that group operations.
 */
using WelveLia.Shared;

namespace WelveLia.Services.TaskMining;

/// <summary>
/// Activity and Distribution default to null when not supplied.
/// </summary>
public sealed record OptimizationOperation(
    int LocalId,
    string Name,
    string Department,
    double TotalDurationS,
    int OccurrenceCount,
    int PerformersCount,
    IReadOnlyList<string> Steps,
    OptimizationOperationActivity? Activity = null,
    OptimizationDistributionEvidence? Distribution = null);

/// <summary>
/// PrimarySharePercent gives 0 when ObservedOccurrences is zero, avoiding division by zero; for
/// example, 7 primary of 9 observed yields 77.8.
/// </summary>
public sealed record OptimizationDistributionEvidence(
    int ObservedOccurrences,
    int PerformersCount,
    int PrimaryOccurrences,
    int PrimaryOccurrenceDays,
    int OtherRecurringPerformers)
{
    /// <summary>Predominant performer's share, rounded for transparent client display.</summary>
    public double PrimarySharePercent => ObservedOccurrences != 0
        ? Math.Round(100.0 * PrimaryOccurrences / ObservedOccurrences, 1)
        : 0;
}

/// <summary>
/// WorkloadDirection is optional and defaults to null.
/// </summary>
public sealed record OptimizationProposal(
    string Title,
    string Kind,
    string Summary,
    IReadOnlyList<string> Reasoning,
    IReadOnlyList<string> NextSteps,
    IReadOnlyList<string> Limitations,
    IReadOnlyList<OptimizationOperation> Operations,
    string? WorkloadDirection = null);

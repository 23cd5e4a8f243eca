/*
 * Two positional records hold precomputed result rows; they carry values only and compute nothing
 * themselves.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace WelveLia.TaskMining.Engine.Showcase;

/// <summary>
/// Record equality compares the list fields by reference, so rows holding equal but separate lists
/// are unequal.
/// </summary>
public sealed record ProcessRow(
    int LocalId,
    string Name,
    int Support,
    int DistinctDays,
    double Coherence,
    double AverageLength,
    int CoreSize,
    IReadOnlyList<string> Flow,
    string ObjectType,
    int AutomationPotential,
    IReadOnlyList<IReadOnlyList<string>> Examples,
    IReadOnlyList<(IReadOnlyList<string> Sequence, int Support)> VariantSequences,
    int? ThemeLocalId);

/// <summary>
/// Sequences here are integer ids rather than names, and variant arrays stay mutable after
/// construction.
/// </summary>
public sealed record OperationRow(
    int LocalId,
    string Department,
    int Support,
    double SupportRatio,
    int Length,
    IReadOnlyList<int> Sequence,
    string Name,
    string Summary,
    int Variants,
    IReadOnlyList<(int[] Sequence, int Support)> VariantSequences,
    int RepetitionMax,
    int RepetitionTotal,
    double AverageDurationSeconds,
    double TotalDurationSeconds,
    int OccurrenceCount,
    int AutomationPotential,
    IReadOnlyList<long> TraceIds);

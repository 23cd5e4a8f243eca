namespace WelveLia.TaskMining.Engine.Operations;

/// <summary>
/// One mined operation: a closed pattern, the traces it occurs in, and every
/// way it occurs. The whole family's traces are pooled after closed-set
/// selection — a near-duplicate is never erased from the count, because a
/// productive task is exactly a pattern that recurs <i>with variation</i>.
/// </summary>
/// <param name="LocalId">Dense, assigned by the caller. Never an engine-internal id.</param>
/// <param name="Sequence">The pattern. A set, stored ascending by value.</param>
/// <param name="Support">The number of distinct traces pooled into this family.</param>
/// <param name="SupportRatio"><paramref name="Support"/> over <i>all</i> loaded traces, filtered ones included — never over the filtered corpus.</param>
/// <param name="RepetitionMax">The most times this operation repeats back to back within one trace.</param>
/// <param name="RepetitionTotal">Repetitions summed over ALL pooled traces, not averaged per trace.</param>
/// <param name="VariantSequences">Normalized occurrences, each with its exact alignment count.</param>
/// <param name="WindowsByTrace">Kept for the member-trace explanation; not an export contract.</param>
public sealed record Operation(
    int LocalId,
    string Department,
    int[] Sequence,
    int Support,
    double SupportRatio,
    IReadOnlyList<long> TraceIds,
    int RepetitionMax,
    int RepetitionTotal,
    IReadOnlyList<(long TraceId, IReadOnlyList<EventWindow> Windows)> WindowsByTrace,
    IReadOnlyList<(int[] Sequence, int Count)> VariantSequences)
{
    /// <summary>
    /// This counts the pattern's letters. It is not the length of any occurrence window.
    /// </summary>
    public int Length => Sequence.Length;

    /// <summary>
    /// This counts the entries in VariantSequences, not the occurrences themselves. Three variants
    /// with counts 5, 2 and 1 give Variants = 3 and cover eight alignments.
    /// </summary>
    public int Variants => VariantSequences.Count;
}

/// <summary>
/// What mining did to the corpus, carried back explicitly — the spec forbids
/// reading <c>ConstraintChecker.ExtractableCount</c> as a side channel into
/// export.
/// </summary>
public sealed record OperationMiningSummary(
    int OperationCount,
    int PartitionCount,
    int FilteredShort,
    int MaxLength,
    int MaxSupport,
    int MaxRepetition);

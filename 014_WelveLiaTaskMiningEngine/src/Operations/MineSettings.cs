namespace WelveLia.TaskMining.Engine.Operations;

/// <summary>
/// The operation miner's settings. Support is given as a <b>ratio</b>, never
/// a count: a ratio reads the same whether the log has ten traces or two
/// thousand.
/// </summary>
public sealed record MineSettings
{
    /// <summary>
    /// A pattern is closed once its continuations cover this fraction of its
    /// support. Below 1.0: alignment is first-best, so one unmatched trace
    /// out of fifty must not be able to split or kill a frequent pattern.
    /// </summary>
    public double MinSupport { get; init; } = 0.7;

    /// <summary>A pattern has to consist of at least this many letters to be an operation.</summary>
    public int MinPatternLength { get; init; } = 3;

    /// <summary>Longer than anything an agent actually does; a safety cap, not a tuning knob.</summary>
    public int MaxPatternLength { get; init; } = 100;

    /// <summary>
    /// Fast reject only: a trace with fewer mapped letters than this is
    /// too short on its own.
    /// </summary>
    public int? MinLength { get; init; } = 2;

    /// <summary>
    /// "A B A B" is the same activity as "A B": the second A has done nothing
    /// new, and counting its windows is precisely what makes an alignment
    /// iterate and grow. On by default.
    /// </summary>
    public bool CollapseConsecutive { get; init; } = true;

    /// <summary>
    /// Checked after the exact closed family, on demand only: two operations
    /// this similar are one of them.
    /// </summary>
    public double? FamilySimilarity { get; init; } = 0.7;

    /// <summary>Bounds training time.</summary>
    public int? MaxTrainSequences { get; init; } = null;
}

namespace WelveLia.TaskMining.Engine.Operations;

/// <summary>The result of host-free operation assembly.</summary>
public sealed record AssembledOperation(
    int[] Sequence,
    IReadOnlyList<long> TraceIds,
    int RepetitionMax,
    int RepetitionTotal,
    IReadOnlyList<(long TraceId, IReadOnlyList<EventWindow> Windows)> WindowsByTrace,
    IReadOnlyList<(int[] Variant, int Count)> VariantSequences);

/*
 * Immutable init-only options for the alphabet stage, with defaults for department partitioning,
 * excluded processes, embedding batching, training sample limits and parallelism.
 */
namespace WelveLia.TaskMining.Engine.Alphabet;

public sealed record AlphabetSettings
{
    public bool PartitionByDepartment { get; init; } = true;
    public IReadOnlyList<string> ExcludeProcessNames { get; init; } = ["HD-Player"];
    public int EmbedBatchSize { get; init; } = 64;
    /// <summary>
    /// Null means no limit, and AlphabetSampler then keeps every hash.
    /// </summary>
    public int? MaxTrainUnique { get; init; }
    public int PerDepartmentQuota { get; init; } = 200;
    public double RepairLetterCap { get; init; } = 0.20;
    public int LetterMinOccurrences { get; init; } = 30;
    /// <summary>
    /// Half the logical processors, but at least 1; a single-processor machine gives 0, raised to
    /// 1.
    /// </summary>
    public int MaxDegreeOfParallelism { get; init; } = Math.Max(1, Environment.ProcessorCount / 2);
}

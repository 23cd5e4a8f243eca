using WelveLia.Domain.ProcessModeling.Interfaces;

namespace WelveLia.Infrastructure.HotLayer;

/// <summary>
/// Result of a compaction operation.
/// </summary>
public record CompactionResult
{
    /// <summary>
    /// ID of the compacted aggregate.
    /// </summary>
    public required Guid AggregateId { get; init; }

    /// <summary>
    /// ID of the compacted branch.
    /// </summary>
    public required Guid BranchId { get; init; }

    /// <summary>
    /// Whether the compaction was successful.
    /// </summary>
    public required bool Success { get; init; }

    /// <summary>
    /// Number of events processed.
    /// </summary>
    public int EventsProcessed { get; init; }

    /// <summary>
    /// Number of events after compaction.
    /// </summary>
    public int EventsCompacted { get; init; }

    /// <summary>
    /// Error message if compaction failed.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Duration of the compaction operation.
    /// </summary>
    public TimeSpan Duration { get; init; }
}

using System;

namespace WelveLia.Domain.ProcessModeling.Events;

/// <summary>
/// Represents a snapshot of aggregate state at a specific version.
/// Used to optimize replay performance.
/// </summary>
public class SnapshotEntity
{
    /// <summary>
    /// Global sequence ID.
    /// </summary>
    public long SnapshotSequenceId { get; set; }

    /// <summary>
    /// Aggregate ID.
    /// </summary>
    public Guid AggregateId { get; set; }

    /// <summary>
    /// Branch ID.
    /// </summary>
    public Guid BranchId { get; set; }

    /// <summary>
    /// Aggregate version this snapshot represents.
    /// </summary>
    public long Version { get; set; }

    /// <summary>
    /// Timestamp when snapshot was created.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// Aggregate type name.
    /// </summary>
    public string AggregateType { get; set; } = string.Empty;

    /// <summary>
    /// Serialized snapshot data (JSON).
    /// </summary>
    public string Data { get; set; } = string.Empty;
}

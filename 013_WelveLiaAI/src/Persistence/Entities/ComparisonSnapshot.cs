namespace WelveLia.AI.Persistence.Entities;

/// Link between a comparison process and a process snapshot.
public class ComparisonSnapshot
{
    public Guid Id { get; set; }
    public Guid ComparisonContextId { get; set; }
    public Guid ProcessSnapshotId { get; set; }
    /// <summary>
    /// Position orders the snapshots within one comparison context.
    /// </summary>
    public int Position { get; set; }
    public DateTime AddedAt { get; set; }
}

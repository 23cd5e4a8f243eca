namespace WelveLia.Projections.Models;

/// <summary>The branch a map currently shows: one row per map (BusinessKit.ActivePointers).</summary>
public class ActivePointer
{
    public Guid MapId { get; set; }
    public Guid BranchId { get; set; }
    public DateTimeOffset LastUpdatedAt { get; set; }
}

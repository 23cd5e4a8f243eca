/*
 * Holds one serialized state of an aggregate on a branch, tagged with its type, version and
 * creation time.
 */
namespace WelveLia.Infrastructure.EventSourcing;

public class Snapshot
{
    public Guid AggregateId { get; set; }
    public Guid BranchId { get; set; }
    public string AggregateType { get; set; } = string.Empty;
    public long Version { get; set; }
    public string Data { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
}

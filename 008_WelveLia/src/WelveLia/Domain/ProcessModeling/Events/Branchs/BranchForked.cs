/*
 * Domain event raised when a new branch of a map is created from a parent branch at a given stream
 * version on that parent.
 */
using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.ProcessModeling.Events.Branchs;

[DomainEventType("BranchForked")]
public sealed record BranchForked : DomainEvent
{
    /// <summary>
    /// AggregateId is the map id and BranchId is the new branch, so the event belongs to the new
    /// branch. MapId and NewBranchId copy those values as separate fields.
    /// </summary>
    public BranchForked(
        Guid mapId,
        Guid newBranchId,
        Guid parentBranchId,
        long forkedAtStreamVersionOnParent,
        Guid userId)
    {
        AggregateId = mapId;
        BranchId = newBranchId;
        NewBranchId = newBranchId;
        ParentBranchId = parentBranchId;
        ForkedAtStreamVersionOnParent = forkedAtStreamVersionOnParent;
        MapId = mapId;
        UserId = userId;
    }

    public Guid NewBranchId { get; init; }
    public Guid ParentBranchId { get; init; }
    public long ForkedAtStreamVersionOnParent { get; init; }
    public Guid MapId { get; init; }
}

/*
 * Declares allocation sync hooks for three map changes, each keyed by map id: a deletion, a
 * subtree move, and children attached to a parent.
 */
namespace WelveLia.Application.Interfaces.Allocation;

public interface IMapRelatedAllocationSyncService
{
    Task SyncOnMapDeleteAsync(Guid mapId, CancellationToken cancellationToken = default);
    Task SyncOnMapSubtreeMoveAsync(Guid movedMapId, CancellationToken cancellationToken = default);
    Task SyncOnChildrenAttachedAsync(Guid parentMapId, CancellationToken cancellationToken = default);
}

/*
 * Reads and saves aggregate snapshots for an aggregate and branch. maxVersion defaults to
 * long.MaxValue, so the latest lookup is uncapped unless a limit is given.
 */
using WelveLia.Infrastructure.EventSourcing;

namespace WelveLia.Infrastructure.Stores;

public interface ISnapshotStore
{
    Task<Snapshot?> GetLatestSnapshotAsync(Guid aggregateId, Guid branchId, long maxVersion = long.MaxValue, CancellationToken ct = default);
    Task SaveSnapshotAsync(Snapshot snapshot, CancellationToken ct = default);
}

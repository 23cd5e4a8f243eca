using WelveLia.Domain.ProcessModeling.Interfaces;

namespace WelveLia.Infrastructure.HotLayer;

/// <summary>The hot-layer events of one map branch merged into one view: last position, count and time.</summary>
public sealed record HotLayerMergedSnapshot(string? Position, long Version, DateTimeOffset? LastModifiedAt, int CommandCount, IReadOnlyList<HotLayerEvent> StoredEvents);

public static class HotLayerStoreExtensions
{
    /// <summary>All hot events of the branch in order; the version is their count.</summary>
    public static async Task<(HotLayerMergedSnapshot Snapshot, long CurrentVersion)> GetMergedSnapshotAsync(
        this IHotLayerStore store, Guid aggregateId, Guid branchId, CancellationToken ct = default)
    {
        var events = await store.LoadEventsAsync(aggregateId, branchId, null, ct);
        var last = events.Count > 0 ? events[^1] : null;
        return (new HotLayerMergedSnapshot(last?.Position, events.Count, last?.StoredAt, events.Count, events), events.Count);
    }
}

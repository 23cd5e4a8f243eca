using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Events.Connectors;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.HotLayer;
using Xunit;

namespace WelveLia.Tests.Server;

public class HotLayerSnapshotTests
{
    private sealed class ListStore(List<HotLayerEvent> events) : IHotLayerStore
    {
        public Task<IReadOnlyList<HotLayerEvent>> LoadEventsAsync(Guid a, Guid b, string? from = null, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<HotLayerEvent>>(events);
        public Task<HotLayerAppendResult> AppendAsync(Guid a, Guid b, DomainEvent e, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<HotLayerAppendResult> AppendBatchAsync(Guid a, Guid b, IEnumerable<DomainEvent> e, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<long> GetEventCountAsync(Guid a, Guid b, CancellationToken ct = default) => throw new NotSupportedException();
        public Task ClearAsync(Guid a, Guid b, string? upTo = null, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<bool> HasEventsAsync(Guid a, Guid b, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlySet<(Guid aggregateId, Guid branchId)>> GetPendingAggregatesAsync(IReadOnlyCollection<(Guid aggregateId, Guid branchId)> keys, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<IReadOnlyList<(Guid aggregateId, Guid branchId)>> GetActiveAggregatesAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<bool> IsHealthyAsync(CancellationToken ct = default) => throw new NotSupportedException();
    }

    [Fact]
    public async Task Merged_snapshot_ends_at_the_last_hot_event_and_counts_them()
    {
        var at = DateTimeOffset.UtcNow;
        var store = new ListStore([
            new HotLayerEvent { Position = "1-0", Event = new ConnectorLabelUpdated(Guid.NewGuid(), "a"), StoredAt = at.AddSeconds(-1) },
            new HotLayerEvent { Position = "2-0", Event = new ConnectorLabelUpdated(Guid.NewGuid(), "b"), StoredAt = at }]);

        var (snapshot, version) = await store.GetMergedSnapshotAsync(Guid.NewGuid(), Guid.NewGuid());

        Assert.Equal(2, version);
        Assert.Equal("2-0", snapshot.Position);
        Assert.Equal(at, snapshot.LastModifiedAt);
        Assert.Equal(2, snapshot.StoredEvents.Count);
    }

    [Fact]
    public async Task Merged_snapshot_of_an_empty_branch_has_no_position()
    {
        var (snapshot, version) = await new ListStore([]).GetMergedSnapshotAsync(Guid.NewGuid(), Guid.NewGuid());

        Assert.Equal(0, version);
        Assert.Null(snapshot.Position);
    }
}

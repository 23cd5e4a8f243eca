using Microsoft.Extensions.Options;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Infrastructure.HotLayer;
using Xunit;

namespace WelveLia.Tests.Server;

public class MapApplicationServiceTests
{
    // The hot layer hands back only the events after a marker, and clearing up to a marker keeps the later ones.
    [Fact]
    public async Task HotLayer_EventsAfterMarker_ClearUpToMarker()
    {
        var store = new DistributedCacheHotLayerStore(new Microsoft.Extensions.Caching.Distributed.MemoryDistributedCache(
            Options.Create(new Microsoft.Extensions.Caching.Memory.MemoryDistributedCacheOptions())));
        var (a, b) = (Guid.NewGuid(), Guid.NewGuid());
        DomainEvent Added() => new NodeAddedToMap { AggregateId = a, BranchId = b, NodeId = Guid.NewGuid(), Type = "Task" };
        var first = await store.AppendAsync(a, b, Added());
        await store.AppendBatchAsync(a, b, [Added(), Added()]);

        var later = await store.LoadEventsAsync(a, b, first.LastPosition);
        Assert.Equal(2, later.Count);
        Assert.IsType<NodeAddedToMap>(later[0].Event);
        Assert.Equal([(a, b)], await store.GetActiveAggregatesAsync());

        await store.ClearAsync(a, b, later[0].Position);
        Assert.Equal(later[1].Position, Assert.Single(await store.LoadEventsAsync(a, b)).Position);
        await store.ClearAsync(a, b);
        Assert.Empty(await store.GetActiveAggregatesAsync());
    }
}

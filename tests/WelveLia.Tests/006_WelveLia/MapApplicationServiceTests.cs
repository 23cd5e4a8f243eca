using System.Reflection;
using System.Text.Json;
using Mapster;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Npgsql;
using WelveLia.Application.Commands.Map.Nodes;
using WelveLia.Application.DTOs.Common.Converters;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Infrastructure.EventSourcing;
using WelveLia.Infrastructure.HotLayer;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.Persistence.Stores;
using WelveLia.Infrastructure.Repositories.ProcessModeling;
using WelveLia.Infrastructure.Utilities;
using WelveLia.Mappings;
using WelveLia.Services;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ProcessModeling.Map;
using Xunit;

namespace WelveLia.Tests.Server;

public class MapApplicationServiceTests
{
    /// <summary>Answers every call with a finished task of the default value (false, null, none).</summary>
    public class Quiet : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.ReturnType == typeof(Task) ? Task.CompletedTask
            : method.ReturnType.IsGenericType && method.ReturnType.GetGenericTypeDefinition() == typeof(Task<>)
                ? typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(method.ReturnType.GetGenericArguments()[0])
                    .Invoke(null, [method.ReturnType.GetGenericArguments()[0].IsValueType ? Activator.CreateInstance(method.ReturnType.GetGenericArguments()[0]) : null])
                : null;
    }

    private static T Q<T>() => DispatchProxy.Create<T, Quiet>();

    // A new map gets its row and draft branch; a batch adding a node to the draft is stored in the event store and raises the version.
    [Fact]
    public async Task CreateMap_ThenApplyBatchToDraft()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "map_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            var config = new TypeAdapterConfig();
            new BranchMappingProfile().Register(config);
            var clock = new DateTimeProvider();
            var branches = new BranchMetadataStore(db, new Mapper(config), clock, NullLogger<BranchMetadataStore>.Instance);
            var events = new WelveLia.Infrastructure.Stores.EventStore(db, branches, NullLogger<WelveLia.Infrastructure.Stores.EventStore>.Instance,
                Q<WelveLia.Services.ProcessModeling.Map.MapActivationHistory.IMapActivityHistoryService>());
            var repository = new AggregateRepository<MapAggregate>(events, new SnapshotStore(db, NullLogger<SnapshotStore>.Instance), branches,
                a => a.CurrentBranchId, NullLogger<AggregateRepository<MapAggregate>>.Instance);
            var sp = new ServiceCollection().AddLogging().AddSignalR().Services.AddSingleton<SignalRService>().BuildServiceProvider();
            var localizer = new StringLocalizer<SharedResource>(new ResourceManagerStringLocalizerFactory(
                Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance));
            var service = new MapApplicationService(repository, db,
                Options.Create(new JsonSerializerOptions { Converters = { new DomainEventConverter() } }),
                null!, null!, null!, branches, new PublishedVersionRepository(db, NullLogger<PublishedVersionRepository>.Instance), clock,
                Q<WelveLia.Services.Interfaces.ISettingsService>(), NullLogger<MapApplicationService>.Instance, null!,
                sp.GetRequiredService<SignalRService>(), Q<WelveLia.Services.Interfaces.IDisplaySettingsService>(),
                Q<WelveLia.Application.Interfaces.ProcessModeling.Tree.ITreeChangeNotificationService>(), Q<ICalloutPropertyService>(),
                new MapCommandDispatcher(db, Q<WelveLia.Application.Interfaces.Core.Security.IAccessEvaluationService>(), null!, null!, localizer,
                    NullLogger<MapCommandDispatcher>.Instance),
                new MapCommandSerializer(), events, Q<IMapMetadataService>());
            var userId = Guid.NewGuid();

            var (mapId, branchId) = await service.CreateNewMapAsync("Order", WelveLia.Shared.Constants.Notations.BPMN, 1, userId, null!);
            db.ChangeTracker.Clear();
            Assert.Equal("Order", (await db.Maps.SingleAsync(m => m.Id == mapId)).Title);
            Assert.True(await service.BranchExistsAsync(mapId, branchId));

            var nodeId = Guid.NewGuid();
            var (version, _) = await service.ApplyBatchChangesToDraftAsync(new UserDto(userId, null, "User"), mapId, branchId,
                [new AddNodeMapCommand { ActionId = Guid.NewGuid(), NodeId = nodeId, X = 1, Y = 2, Width = 100, Height = 50, Type = WelveLia.Shared.Constants.Notations.GetElements(WelveLia.Shared.Constants.Notations.BPMN).First(), Label = "Pay" }]);

            var map = await repository.LoadAsync(mapId, branchId, long.MaxValue, default);
            Assert.Equal(version, map!.Version);
            Assert.Contains(map.Nodes, n => n.NodeId == nodeId);
            Assert.Contains(await events.LoadEventsAsync(mapId, branchId), e => e is NodeAddedToMap);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }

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

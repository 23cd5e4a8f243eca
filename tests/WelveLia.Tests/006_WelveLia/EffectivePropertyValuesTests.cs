using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models.Properties;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Services.TableManagement;
using WelveLia.Shared.Constants;
using Xunit;

namespace WelveLia.Tests.Server;

public class EffectivePropertyValuesTests
{
    private sealed class Maps(MapAggregate map) : IAggregateRepository<MapAggregate>
    {
        public Task<MapAggregate> LoadAsync(Guid aggregateId, Guid branchId, long maxVersion = long.MaxValue, CancellationToken ct = default) =>
            Task.FromResult(aggregateId == map.Id && branchId == map.CurrentBranchId ? map : null!);
        public Task SaveAsync(MapAggregate aggregate, Guid operationId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<HotLayerSaveResult> SaveToHotLayerAsync(MapAggregate aggregate, Guid operationId, CancellationToken ct = default) => throw new NotSupportedException();
        public Guid GetBranchId(MapAggregate aggregate) => aggregate.CurrentBranchId;
    }

    // A map published as version 1 (a node in its snapshot) and edited in a newer draft (another node), with no analytic
    // rows: the draft, its current branch, gives the draft's node from the event store, not the published snapshot's.
    [Fact]
    public async Task Draft_without_analytic_rows_read_from_the_event_store()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "epv_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            // Stored property lists are JSON columns, which the program opts into the same way.
            var source = new NpgsqlDataSourceBuilder(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString);
            source.EnableDynamicJson();
            await using var data = source.Build();
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>().UseNpgsql(data).Options);
            await db.Database.EnsureCreatedAsync();
            var (mapId, published, draft, publishedNode, draftNode) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            db.Maps.Add(new WelveLia.Domain.ProcessModeling.Entities.Map.Map { Id = mapId, Title = "M", Level = 1, Identifier = "M" });
            db.Branches.AddRange(new BranchInfoEntity { Id = published, MapId = mapId, CreatedAt = DateTimeOffset.UtcNow.AddDays(-1) },
                new BranchInfoEntity { Id = draft, MapId = mapId, ParentBranchId = published, CreatedAt = DateTimeOffset.UtcNow });
            db.PublishedVersions.Add(new PublishedVersionEntity { MapId = mapId, PublishedVersionNumber = 1, SourceBranchId = published, Timestamp = DateTimeOffset.UtcNow });
            db.ProductPropertyValues.Add(new ProductPropertyValue { Id = Guid.NewGuid(), MapId = mapId, PublishedVersionNumber = 1, ElementId = publishedNode,
                ElementType = PropertyElementType.Node, LastEvaluatedAt = DateTimeOffset.UtcNow });
            await db.SaveChangesAsync();

            var map = MapAggregate.Create(mapId, draft, "M", Notations.BPMN, 1, null, Guid.NewGuid());
            ((IAggregateApplier)map).ApplyEvent(new NodeAddedToMap { AggregateId = mapId, BranchId = draft, NodeId = draftNode,
                Type = Notations.GetElements(Notations.BPMN).First(), Width = 1, Height = 1 });
            map.AddPropertyToNode(draftNode, Guid.NewGuid(), 7, "draft value", null, null, null, null);
            var tables = new TableManagementService(null!, null!, null!, NullLogger<TableManagementService>.Instance, null!, null!, db,
                new BranchResolverService(db), new Maps(map));

            var row = Assert.Single(await tables.GetEffectivePropertyValuesByBranchIdAsync(default));
            Assert.Equal((draft, draftNode), (row.BranchId, row.ElementId));
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}

using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Events.Nodes;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.BusinessProcessRegistry.Loading;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using Xunit;

namespace WelveLia.Tests.Server;

public class RegistryPropertyLoaderTests
{
    /// <summary>Puts every asked map on one branch.</summary>
    public class OneBranch : DispatchProxy
    {
        public static readonly Guid Branch = Guid.NewGuid();
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            Task.FromResult(((HashSet<Guid>)args![0]!).ToDictionary(id => id, _ => Branch));
    }

    private sealed class Maps(params MapAggregate[] maps) : IAggregateRepository<MapAggregate>
    {
        public Task<MapAggregate> LoadAsync(Guid aggregateId, Guid branchId, long maxVersion = long.MaxValue, CancellationToken ct = default) =>
            Task.FromResult(maps.FirstOrDefault(m => m.Id == aggregateId)!);
        public Task SaveAsync(MapAggregate aggregate, Guid operationId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<HotLayerSaveResult> SaveToHotLayerAsync(MapAggregate aggregate, Guid operationId, CancellationToken ct = default) => throw new NotSupportedException();
        public Guid GetBranchId(MapAggregate aggregate) => aggregate.CurrentBranchId;
    }

    private static MapAggregate Map(Guid id, Guid nodeId, Guid? nested, params (int Template, string Value)[] values)
    {
        var map = MapAggregate.Create(id, OneBranch.Branch, "M", Notations.BPMN, 1, null, Guid.NewGuid());
        ((IAggregateApplier)map).ApplyEvent(new NodeAddedToMap { AggregateId = id, BranchId = OneBranch.Branch, NodeId = nodeId,
            Type = Notations.GetElements(Notations.BPMN).First(), Width = 1, Height = 1, NestedMapId = nested });
        foreach (var (template, value) in values) map.AddPropertyToNode(nodeId, Guid.NewGuid(), template, value, null, null, null, null);
        return map;
    }

    // A map's values come from the node nesting it in its parent (only the asked templates); its own elements are keyed by node id.
    [Fact]
    public async Task Load_MapValuesFromParentNode_ElementValuesByNode()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "rpl_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            var (parentId, childId, holder, element) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            var root = BaseHierarchy.CreateRoot<AnalyticHierarchy>(parentId, "P", 1, Notations.BPMN);
            db.Maps.AddRange(new WelveLia.Domain.ProcessModeling.Entities.Map.Map { Id = parentId, Title = "P", Notation = Notations.BPMN, Level = 1, AnalyticHierarchy = root },
                new WelveLia.Domain.ProcessModeling.Entities.Map.Map { Id = childId, Title = "C", Notation = Notations.BPMN, Level = 2,
                    AnalyticHierarchy = BaseHierarchy.CreateWithParent<AnalyticHierarchy>(childId, root.Path, "C", 2, Notations.BPMN) });
            await db.SaveChangesAsync();

            var loader = new RegistryPropertyLoader(db, DispatchProxy.Create<IBranchResolverService, OneBranch>(),
                new Maps(Map(parentId, holder, childId, (7, "A"), (9, "other")), Map(childId, element, null, (7, "B"))));
            var loaded = await loader.LoadAsync([childId], TreeType.Analytic, [new PropertyTemplateInfo { PropertyTemplateId = 7, Name = "t" }]);

            Assert.Equal("A", Assert.Single(loaded.Values[childId]).Value);
            Assert.Equal(new RegistryNodeMeta(holder, parentId, OneBranch.Branch, Notations.GetElements(Notations.BPMN).First()), loaded.NodeMeta[childId]);
            Assert.Equal("B", Assert.Single(loaded.Values[element]).Value);
            Assert.Equal(2, loaded.Maps.Count);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}

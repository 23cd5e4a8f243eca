using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models.Properties;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared.Constants;
using Xunit;

namespace WelveLia.Tests.Server;

public class PropertyMaterializerServiceTests
{
    // A node value stored in the published product snapshot of a branch comes back per node with its template's name and type; excluded nodes are left out.
    [Fact]
    public async Task SnapshotProperties_ReadPublishedNodeValues_LeaveOutExcluded()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "pmat_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            // Stored property lists are JSON columns, which the program opts into the same way.
            var source = new NpgsqlDataSourceBuilder(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString);
            source.EnableDynamicJson();
            await using var data = source.Build();
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>().UseNpgsql(data).Options);
            await db.Database.EnsureCreatedAsync();
            var (mapId, branchId, shown, hidden) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
            var type = new PropertyType();
            db.BaseTypes.Add(new BaseType { Name = "Number", EditorType = "number", DataType = "decimal", PropertyType = type });
            var template = new PropertyTemplate { Name = "cost", DisplayName = "Cost", Formula = "", Comment = "", Type = type,
                PropertyTemplateGroup = new PropertyTemplateGroup { Title = "g", Order = 0 }, OrgStructureTemplate = new() };
            db.PropertyTemplates.Add(template);
            db.Maps.Add(new Map { Id = mapId, Title = "Order", Level = 1, Identifier = "O" });
            db.Branches.Add(new BranchInfoEntity { Id = branchId, MapId = mapId, CreatedAt = DateTimeOffset.UtcNow,
                PublishedVersion = new PublishedVersionEntity { MapId = mapId, PublishedVersionNumber = 1, SourceBranchId = branchId } });
            await db.SaveChangesAsync();
            ProductPropertyValue Stored(Guid nodeId, string value) => new()
            {
                Id = Guid.NewGuid(), MapId = mapId, PublishedVersionNumber = 1, ElementId = nodeId, ElementType = PropertyElementType.Node,
                Properties = [new NodePropertyState { PropertyId = Guid.NewGuid(), PropertyTemplateId = template.Id, Value = value }]
            };
            db.ProductPropertyValues.AddRange(Stored(shown, "42"), Stored(hidden, "7"));
            await db.SaveChangesAsync();
            db.ChangeTracker.Clear();
            var map = MapAggregate.Create(mapId, branchId, "Order", Notations.BPMN, 1, null, Guid.NewGuid());
            var nodeType = Notations.GetElements(Notations.BPMN).First();
            map.AddNode(shown, 0, 0, 100, 50, nodeType);
            map.AddNode(hidden, 200, 0, 100, 50, nodeType);
            var service = new PropertyMaterializerService(db, NullLogger<PropertyMaterializerService>.Instance,
                null!, null!, null!, null!, null!, null!, null!, null!, null!);

            var result = await service.GetSnapshotPropertiesAsync(map, 1, null!, new HashSet<Guid> { hidden }, default);

            var (nodeId, properties) = Assert.Single(result);
            Assert.Equal(shown, nodeId);
            var property = Assert.Single(properties);
            Assert.Equal((template.Id, "cost", type.Id), (property.TemplateId, property.Name, property.TypeId));
            Assert.Equal(["42"], property.Values);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}

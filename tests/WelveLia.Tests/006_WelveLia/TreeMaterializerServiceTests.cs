using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models;
using WelveLia.Services.ProcessModeling.Map;
using Xunit;

namespace WelveLia.Tests.Server;

public class TreeMaterializerServiceTests
{
    private static async Task WithDbAsync(Func<PSDatabaseContext, Task> body)
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "tmat_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            await body(db);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }

    // A map linked one level below its parent is materialized under the parent in the analytic tree; a child two levels below is detached as its own root.
    [Fact]
    public async Task MaterializeAfterUpsert_AttachesFittingChild_DetachesOther() => await WithDbAsync(async db =>
    {
        var parent = new Map { Id = Guid.NewGuid(), Title = "p", Level = 1, Identifier = "P" };
        var child = new Map { Id = Guid.NewGuid(), Title = "c", Level = 2, Identifier = "C" };
        var deep = new Map { Id = Guid.NewGuid(), Title = "d", Level = 3, Identifier = "D" };
        db.Maps.AddRange(parent, child, deep);
        db.MapLinkEdges.AddRange(new MapLinkEdge { Id = Guid.NewGuid(), ParentMapId = parent.Id, ChildMapId = child.Id },
            new MapLinkEdge { Id = Guid.NewGuid(), ParentMapId = parent.Id, ChildMapId = deep.Id });
        await db.SaveChangesAsync();
        var service = new TreeMaterializerService(db, NullLogger<TreeMaterializerService>.Instance);

        await using (var tx = await db.Database.BeginTransactionAsync())
        {
            await service.MaterializeAfterUpsertAsync(parent.Id);
            await tx.CommitAsync();
        }

        var paths = await db.AnalyticHierarchies.AsNoTracking().ToDictionaryAsync(h => h.MapId, h => h.Path.ToString());
        Assert.Equal(paths[parent.Id] + "." + paths[child.Id].Split('.')[^1], paths[child.Id]);
        Assert.DoesNotContain(".", paths[deep.Id]);
    });

    // Re-evaluating a level-2 map sets its active relations to the level under its referenced parent and marks them updated.
    [Fact]
    public async Task ReevaluateMapLevelLinks_SetsVisibilityLevelFromParent() => await WithDbAsync(async db =>
    {
        var parent = new Map { Id = Guid.NewGuid(), Title = "p", Level = 3, Identifier = "P" };
        var map = new Map { Id = Guid.NewGuid(), Title = "m", Level = 2, Identifier = "M" };
        db.Maps.AddRange(parent, map);
        db.MapLevelRelations.Add(new MapLevelRelation { Id = Guid.NewGuid(), ChildMapIdentifier = "M", ParentMapIdentifier = "P",
            IsActive = true, ReferenceTypeId = LinkReferenceTypes.Reference, UpdatedAt = DateTimeOffset.UtcNow });
        await db.SaveChangesAsync();

        await new TreeMaterializerService(db, NullLogger<TreeMaterializerService>.Instance).ReevaluateMapLevelLinksAsync(map.Id, default);

        var relation = await db.MapLevelRelations.AsNoTracking().SingleAsync();
        Assert.Equal(4, relation.MapVisibilityLevel);
        Assert.Equal(MapRelationStatuses.Updated, relation.Status);
        Assert.True(await db.AnalyticHierarchies.AnyAsync(h => h.MapId == map.Id));
    });
}

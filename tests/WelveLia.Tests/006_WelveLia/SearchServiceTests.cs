using Microsoft.EntityFrameworkCore;
using Npgsql;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services;
using WelveLia.ViewModels;
using Xunit;

namespace WelveLia.Tests.Server;

public class SearchServiceTests
{
    // A map hit carries the chain of its parents and ranks before a matching root, which counts as a space; deleted maps are not found.
    [Fact]
    public async Task Search_FindsMapsWithTheirPath()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "srh_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            Map space = new() { Id = Guid.NewGuid(), Title = "Alpha space" }, map = new() { Id = Guid.NewGuid(), Title = "Alpha plan" },
                gone = new() { Id = Guid.NewGuid(), Title = "Alpha old", DeletedOn = DateTime.UtcNow };
            db.AddRange(space, map, gone);
            var root = AnalyticHierarchy.CreateRoot(space.Id, "Alpha space", 1);
            db.AddRange(root, AnalyticHierarchy.CreateWithParent(map.Id, root.Path, "Alpha plan", 2),
                AnalyticHierarchy.CreateWithParent(gone.Id, root.Path, "Alpha old", 2));
            await db.SaveChangesAsync();

            var result = await new SearchService(db, null!, null!).GetSearchResults("alpha", false);

            Assert.Equal(["Alpha plan", "Alpha space"], result.Items.Select(i => i.Name));
            Assert.Equal([SearchResultItemType.Registry, SearchResultItemType.Space], result.Items[1].Types);
            Assert.Empty(result.Items[1].Path);
            var path = Assert.Single(result.Items[0].Path);
            Assert.Equal((space.Id, "Alpha space"), ((Guid)path.Identity, path.Name));
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}

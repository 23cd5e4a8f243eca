using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Npgsql;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Infrastructure.Caching;
using WelveLia.Infrastructure.Caching.Providers;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.MapConfiguration;
using WelveLia.ViewModels.Notation;
using Xunit;

namespace WelveLia.Tests.Server;

public class NotationServiceTests
{
    // Updating notation settings drops the listed levels and the notation's cache entry; enabling levels refuses ids not of the notation.
    [Fact]
    public async Task UpdateSettings_DropsListedLevels_EnableRefusesForeignIds()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "notation_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            var notation = new Notation { Name = "bpmn", IsActive = true, NotationElements = [], LevelSettings = [] };
            notation.LevelSettings.Add(new LevelSetting { LevelNumber = 1, Name = "one" });
            notation.LevelSettings.Add(new LevelSetting { LevelNumber = 2, Name = "two" });
            var other = new Notation { Name = "other", IsActive = true, NotationElements = [], LevelSettings = [new LevelSetting { LevelNumber = 3, Name = "three" }] };
            db.Notations.AddRange(notation, other);
            await db.SaveChangesAsync();
            var cache = new MemoryCacheService(new MemoryCache(new MemoryCacheOptions()), new CacheSyncService());
            await cache.SetAsync($"{notation.Id}", "old");
            var service = new NotationService(db, null!, cache, null!, null!, null!);

            await service.UpdateNotationSettings(notation.Id, new NotationUpdateRequest(true, LevelNumbers: [2]));

            Assert.Equal([1, 3], await db.LevelSettings.OrderBy(l => l.LevelNumber).Select(l => l.LevelNumber).ToListAsync());
            Assert.Equal("new", await cache.GetOrCreateAsync($"{notation.Id}", () => Task.FromResult("new")));
            await Assert.ThrowsAsync<ArgumentException>(() => service.UpdateNotationEnabledLevels(notation.Id, [other.LevelSettings[0].Id]));
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}

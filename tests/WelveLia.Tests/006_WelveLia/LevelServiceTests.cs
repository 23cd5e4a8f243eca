using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.MapConfiguration;
using Xunit;

namespace WelveLia.Tests.Server;

public class LevelServiceTests
{
    // Levels are added after the highest one with the notations they enable, and only the highest may be deleted.
    [Fact]
    public async Task Levels_AppendOnTop_DeleteOnlyFromTop()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "lvl_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            var notation = new Notation { Name = "bpmn", IsActive = true, NotationElements = [], LevelSettings = [] };
            db.Notations.Add(notation);
            await db.SaveChangesAsync();
            var localizer = new StringLocalizer<SharedResource>(new ResourceManagerStringLocalizerFactory(
                Microsoft.Extensions.Options.Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance));
            var service = new LevelService(db, null!, null!, localizer);

            var first = await service.Create(new LevelCrudDto([notation.Id], "Top"));
            var second = await service.Create(new LevelCrudDto([]));
            var levels = await db.LevelSettings.Include(l => l.Notations).OrderBy(l => l.LevelNumber).ToListAsync();
            Assert.Equal([1, 2], levels.Select(l => l.LevelNumber));
            Assert.Equal([notation.Id], levels[0].Notations.Select(n => n.Id));

            await Assert.ThrowsAsync<BusinessValidationException>(() => service.Delete(first));
            await service.Delete(second);
            Assert.Equal([first], await db.LevelSettings.Select(l => l.Id).ToListAsync());
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}

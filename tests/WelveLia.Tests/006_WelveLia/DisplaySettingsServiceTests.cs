using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.MapConfiguration;
using Xunit;

namespace WelveLia.Tests.Server;

public class DisplaySettingsServiceTests
{
    // A stored notation comes back with its elements, styles and levels; an unknown id or a notation the rules do not enable is not found.
    [Fact]
    public async Task NotationWithElements_ReadsBackStoredSettings()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "disp_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            var element = new NotationElement { Name = "task", DisplayName = "Task", Type = "task", SubType = "", IsActive = true, Markers = [],
                Styles = new NotationElementStyles { Width = 140, Height = 70, TextColor = "#111", FillColor = "#fff", BorderColor = "#222", BorderType = "solid", FontSize = 12 } };
            var level = new LevelSetting { LevelNumber = 1, Name = "one", NotationElements = [element] };
            var notation = new Notation { Name = "bpmn", IsActive = true, IsRulesActive = true, NotationElements = [element], LevelSettings = [level] };
            var custom = new Notation { Name = "custom", IsActive = true, NotationElements = [], LevelSettings = [] };
            db.Notations.AddRange(notation, custom);
            await db.SaveChangesAsync();
            var localizer = new StringLocalizer<SharedResource>(new ResourceManagerStringLocalizerFactory(
                Microsoft.Extensions.Options.Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance));
            var service = new DisplaySettingsService(db, localizer, null!, new EnterpriseStaticRulesService(null!));

            var dto = await service.GetNotationWithElements(notation.Id, new UserDto(Guid.NewGuid(), null, "user"));
            Assert.Equal(("bpmn", true), (dto.Name, dto.IsRulesActive));
            Assert.Equal([level.Id], dto.EnabledLevelIds);
            var read = Assert.Single(dto.Elements);
            Assert.Equal((element.Id, 140, 70, "#fff"), (read.Id, read.Styles.Width, read.Styles.Height, read.Styles.FillColor));
            Assert.Equal([level.Id], read.EnabledLevelIds);
            Assert.Equal([notation.Id], (await service.GetAllLevels())[level.Id].Notations);

            await Assert.ThrowsAsync<NotFoundException>(() => service.GetNotationWithElements(custom.Id, null!));
            await Assert.ThrowsAsync<NotFoundException>(() => service.GetNotationWithElements(-1, null!));
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}

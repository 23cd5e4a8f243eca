using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Npgsql;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.ProcessModeling.Entities.Allocation;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Allocation;
using WelveLia.Services.Allocation.Validators;
using WelveLia.ViewModels.Allocation;
using Xunit;

namespace WelveLia.Tests.Server;

public class AllocationServicesTests
{
    private static async Task OnFreshDb(string prefix, Func<PSDatabaseContext, Task> body)
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = prefix + Guid.NewGuid().ToString("N")[..12];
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

    private static IStringLocalizer<SharedResource> Localizer() => new StringLocalizer<SharedResource>(
        new ResourceManagerStringLocalizerFactory(Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance));

    private static Map NewMap(byte level, ProductHierarchy? parent = null)
    {
        var id = Guid.NewGuid();
        return new Map
        {
            Id = id, Title = "m", Level = level,
            ProductHierarchy = parent is null ? ProductHierarchy.CreateRoot(id, level: level) : ProductHierarchy.CreateWithParent(id, parent.Path, level: level),
        };
    }

    // Settings are stored and read back; raising the minimum level drops allocations of lower-level maps; invalid settings are refused.
    [Fact]
    public Task Settings_StoredAndReadBack_DropLowLevelAllocations() => OnFreshDb("alloc_", async db =>
    {
        var low = NewMap(1);
        var high = NewMap(3);
        db.AddRange(low, high);
        db.AllocationEntries.AddRange(
            new AllocationEntry { MapId = low.Id, OrgUnitPath = new("a"), FteValue = 1 },
            new AllocationEntry { MapId = high.Id, OrgUnitPath = new("a"), FteValue = 2.5m });
        await db.SaveChangesAsync();
        var localizer = Localizer();
        var service = new AllocationSettingsService(db, localizer, new AllocationSettingDtoValidator(db, localizer));

        Assert.Equal(AllocationSettingsDto.Default, await service.GetSettingsOrDefault());
        await service.UpdateSettings(new AllocationSettingsDto(2, AllocationInputFormat.LoadPercent, 0.5m));

        Assert.Equal(new AllocationSettingsDto(2, AllocationInputFormat.LoadPercent, 0.5m), await service.GetSettingsOrDefault());
        var left = await db.AllocationEntries.AsNoTracking().ToListAsync();
        Assert.Equal(high.Id, Assert.Single(left).MapId);
        Assert.Equal(2.5m, left[0].FteValue);
        await Assert.ThrowsAsync<BusinessValidationException>(() => service.UpdateSettings(new AllocationSettingsDto(2, AllocationInputFormat.Fte, -1)));
    });

    // Attaching children drops child allocations whose org unit lies on one branch with a parent's allocated unit.
    [Fact]
    public Task ChildrenAttached_DropsAllocationsOverlappingParent() => OnFreshDb("allocsync_", async db =>
    {
        var parent = NewMap(2);
        var child = NewMap(3, parent.ProductHierarchy);
        db.AddRange(parent, child);
        db.AllocationEntries.AddRange(
            new AllocationEntry { MapId = parent.Id, OrgUnitPath = new("a"), FteValue = 1 },
            new AllocationEntry { MapId = child.Id, OrgUnitPath = new("a.b"), FteValue = 1 },
            new AllocationEntry { MapId = child.Id, OrgUnitPath = new("ab"), FteValue = 1 });
        await db.SaveChangesAsync();

        await new MapRelatedAllocationSyncService(db, null!).SyncOnChildrenAttachedAsync(parent.Id, default);

        var left = await db.AllocationEntries.AsNoTracking().Select(e => new { e.MapId, Path = e.OrgUnitPath.ToString() }).ToListAsync();
        Assert.Equal(2, left.Count);
        Assert.Contains(left, e => e.MapId == parent.Id && e.Path == "a");
        Assert.Contains(left, e => e.MapId == child.Id && e.Path == "ab");
    });
}

using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Npgsql;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Allocation;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels.Allocation;
using Xunit;

namespace WelveLia.Tests.Server;

public class AllocationServiceTests
{
    public class Fake : DispatchProxy
    {
        public OrganizationalStructure Org = null!;
        protected override object? Invoke(MethodInfo? m, object?[]? a) => m!.Name switch
        {
            "GetOrgStructureWithParentAndChildAndFieldsAsync" => Task.FromResult<OrganizationalStructure?>(Org),
            "GetSettingsOrDefault" => Task.FromResult(new AllocationSettingsDto(1, AllocationInputFormat.Fte, 0)),
            "FilterReadableResources" => Task.FromResult<IReadOnlyCollection<Guid>>([.. ((IEnumerable<string>)a![2]!).Select(Guid.Parse)]),
            _ => throw new NotSupportedException(m.Name)
        };
    }

    private static T Create<T>(OrganizationalStructure org)
    {
        var proxy = DispatchProxy.Create<T, Fake>();
        ((Fake)(object)proxy!).Org = org;
        return proxy;
    }

    // A map bound to an existing org unit is listed on that unit and counted in the root summary; an unknown unit is refused.
    [Fact]
    public async Task BindMap_ListedOnUnitAndCountedInSummary()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "alloc2_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            var org = new OrganizationalStructure { DataSets = [.. Enumerable.Range(1, 3).Select(i => new DataSet
                { Id = Guid.NewGuid(), Name = "d" + i, DisplayOrder = i, Fields = [new DataSetField { Name = "Id", IsPrimaryKey = true }] })] };
            await db.Database.ExecuteSqlRawAsync($"CREATE SCHEMA IF NOT EXISTS \"DataSets\"; CREATE TABLE \"DataSets\".\"dataset_{org.DataSets[0].Id}\" (\"Id\" text); INSERT INTO \"DataSets\".\"dataset_{org.DataSets[0].Id}\" VALUES ('u1')");
            var id = Guid.NewGuid();
            var map = new Map { Id = id, Title = "m", Level = 1, ProductHierarchy = ProductHierarchy.CreateRoot(id, level: 1) };
            db.Add(map);
            await db.SaveChangesAsync();
            var localizer = new StringLocalizer<SharedResource>(new ResourceManagerStringLocalizerFactory(Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance));
            var service = new AllocationService(db, localizer, null!, Create<IOrgStructureService>(org), Create<IAccessEvaluationService>(org), Create<IAllocationSettingsService>(org));
            var user = new UserDto(Guid.NewGuid(), null, "User");

            await service.ApplyAllocationActions([new AllocationBindMapDto(new("u1"), map.Id, 1.5m)], user);

            var listed = Assert.Single(await service.GetHierarchyAllocationsByOrgStructKey(new("u1"), [map.Id], user));
            Assert.Equal((map.Id, 1.5m), (listed.Map.Id, listed.AllocatedFte));
            var summary = Assert.Single(await service.GetRootSummary([map.Id], user));
            Assert.Equal(("u1", 1.5m, 1), (summary.Key.OrgStructureId, summary.AllocatedFte, summary.NumberOfAllocations));
            await Assert.ThrowsAsync<BusinessValidationException>(() => service.ApplyAllocationActions([new AllocationBindMapDto(new("u2"), map.Id, 1m)], user));
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using QLicenseCore;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Domain.Core.Telemetry.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Core.License.PS;
using WelveLia.Services.Interfaces.Telemetry;
using Xunit;

namespace WelveLia.Tests.Server;

public class LicenceCollectorTests
{
    sealed class Telemetry : ILicenseTelemetryRecorder
    {
        public List<(Guid, LicenseDescriptor, LicenseEventDetails)> Events = [];
        public Task Record(Guid userId, LicenseDescriptor license, LicenseEventDetails details, CancellationToken cancelToken = default)
        { Events.Add((userId, license, details)); return Task.CompletedTask; }
    }

    // Collecting takes every licence, concurrent or not, off the named users only, each recorded as a manual removal.
    [Fact]
    public async Task Collector_FreesTheNamedUsersLicences()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "lcl_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            string a = Guid.NewGuid().ToString(), b = Guid.NewGuid().ToString(), kept = Guid.NewGuid().ToString();
            UserLicenseRelationship Link(string user, bool concurrent) => new()
                { UserId = user, UserLicense = new UserLicense { LicenseUID = user + concurrent, LicenseType = PMLicenseTypes.PSL, IsConcurrent = concurrent } };
            db.UserLicenseRelationships.AddRange(Link(a, false), Link(b, true), Link(kept, false));
            await db.SaveChangesAsync();
            var telemetry = new Telemetry();
            var service = new EnterpriseLicensesService(db, null!, null!, null!, null!, null!, null!, null!, null!, null!, telemetry,
                NullLogger<WelveLia.Services.Interfaces.Core.Licensing.ILicensesService>.Instance);

            await service.LicenseCollector([a, b]);

            Assert.Equal([kept], await db.UserLicenseRelationships.Select(r => r.UserId).ToListAsync());
            Assert.Equal(3, await db.UserLicenses.CountAsync());
            Assert.Equal(new[] { (Guid.Parse(a), false), (Guid.Parse(b), true) }.Order(), telemetry.Events.Select(e => (e.Item1, e.Item2.IsConcurrent)).Order());
            Assert.All(telemetry.Events, e => Assert.Equal(new LicenseEventDetails(LicenseEventOperation.Removed, LicenseEventMethod.Manual), e.Item3));
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}

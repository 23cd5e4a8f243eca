using Xunit;
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Tests.Server;

public class ContextMigrationsTests
{
    static DbContextOptions<T> Options<T>(string cs) where T : DbContext => new DbContextOptionsBuilder<T>().UseNpgsql(cs).Options;

    // The key store's, telemetry's, audit's and file store's own migrations take an empty database to their models.
    [Fact]
    public async Task OwnContexts_MigrateEmptyDatabase_NoPendingModelChanges()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var db = "mig_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {db}", c).ExecuteNonQueryAsync(); }
        try
        {
            var dbcs = new NpgsqlConnectionStringBuilder(cs) { Database = db }.ConnectionString;
            await using (var keys = new DataProtectionKeysDbContext(Options<DataProtectionKeysDbContext>(dbcs)))
            {
                await keys.Database.MigrateAsync();
                Assert.Empty(await keys.Database.GetPendingMigrationsAsync());
                Assert.False(keys.Database.HasPendingModelChanges());
                keys.DataProtectionKeys.Add(new DataProtectionKey { FriendlyName = "k", Xml = "<key/>" });
                await keys.SaveChangesAsync();
            }
            await using (var tel = new TelemetryDbContext(Options<TelemetryDbContext>(dbcs)))
            {
                await tel.Database.MigrateAsync();
                Assert.Empty(await tel.Database.GetPendingMigrationsAsync());
                Assert.False(tel.Database.HasPendingModelChanges());
                Assert.Equal(0, await tel.UserActions.CountAsync());
            }
            await using (var audit = new AuditDbContext(Options<AuditDbContext>(dbcs)))
            {
                await audit.Database.MigrateAsync();
                Assert.Empty(await audit.Database.GetPendingMigrationsAsync());
                Assert.False(audit.Database.HasPendingModelChanges());
                Assert.Equal(0, await audit.SecurityRecords.CountAsync());
            }
            await using (var files = new ExternalStorageDbContext(Options<ExternalStorageDbContext>(dbcs)))
            {
                await files.Database.MigrateAsync();
                Assert.False(files.Database.HasPendingModelChanges());
            }
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {db} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}

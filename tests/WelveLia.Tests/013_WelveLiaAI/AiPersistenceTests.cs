using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.Domain.Identity.Enums;
using Xunit;

namespace WelveLia.Tests.AI;

public class AiPersistenceTests
{
    static AiDbContext Context(string cs = "Host=127.0.0.1;Database=none") =>
        new(new DbContextOptionsBuilder<AiDbContext>().UseNpgsql(cs, o => o.UseVector()).Options);

    // Every migration builds its SQL and the last one's snapshot is the context's model (no database needed).
    [Fact]
    public void Migrations_ChainToTheModel()
    {
        using var ai = Context();
        Assert.Equal(16, ai.Database.GetMigrations().Count());
        Assert.False(ai.Database.HasPendingModelChanges());
        var script = ai.GetService<IMigrator>().GenerateScript();
        Assert.Contains("CREATE EXTENSION IF NOT EXISTS vector", script);
        Assert.Contains("20261201000000_AddSuppressionRuleExpiryAndUsage", script);
    }

    // Where the server has pgvector the migrations take an empty database to the model; elsewhere skipped.
    [Fact]
    public async Task Migrations_ApplyToEmptyDatabase_WhereVectorExists()
    {
        await WithEmptyDatabase(async cs =>
        {
            await using (var c = new NpgsqlConnection(cs))
            {
                await c.OpenAsync();
                if (await new NpgsqlCommand("SELECT EXISTS(SELECT 1 FROM pg_available_extensions WHERE name = 'vector')", c).ExecuteScalarAsync() is not true)
                {
                    Console.WriteLine("[AI Migrations] skipped: PostgreSQL extension 'vector' is not available");
                    return;
                }
            }
            await using var ai = Context(cs);
            await ai.Database.MigrateAsync();
            Assert.Empty(await ai.Database.GetPendingMigrationsAsync());
            ai.EmployeeExternalIdentities.Add(new EmployeeExternalIdentity { EmployeeRowId = "e1", SourceSystem = "sap", ExternalId = "x" });
            await ai.SaveChangesAsync();
            Assert.Equal(1, await ai.EmployeeExternalIdentities.CountAsync());
        });
    }

    // The identity table as configured: a row is written and read back, an active (SourceSystem, ExternalId)
    // pair stays unique while a rejected one may repeat, and each update bumps the concurrency version.
    [Fact]
    public async Task IdentityMapping_WritesReadsAndGuardsVersions()
    {
        await WithEmptyDatabase(async cs =>
        {
            await using (var ai = Context(cs))
            {
                var ops = ai.GetService<IMigrationsModelDiffer>()
                    .GetDifferences(null, ai.GetService<IDesignTimeModel>().Model.GetRelationalModel())
                    .Where(o => o is EnsureSchemaOperation
                        || o is CreateTableOperation { Name: "EmployeeExternalIdentities" }
                        || o is CreateIndexOperation { Table: "EmployeeExternalIdentities" }).ToList();
                await ai.GetService<IMigrationCommandExecutor>().ExecuteNonQueryAsync(
                    ai.GetService<IMigrationsSqlGenerator>().Generate(ops, ai.Model), ai.GetService<IRelationalConnection>());

                ai.EmployeeExternalIdentities.Add(new EmployeeExternalIdentity { EmployeeRowId = "e1", SourceSystem = "sap", ExternalId = "u7", Status = IdentityMappingStatus.Rejected });
                ai.EmployeeExternalIdentities.Add(new EmployeeExternalIdentity { EmployeeRowId = "e2", SourceSystem = "sap", ExternalId = "u7" });
                await ai.SaveChangesAsync();
                ai.EmployeeExternalIdentities.Add(new EmployeeExternalIdentity { EmployeeRowId = "e3", SourceSystem = "sap", ExternalId = "u7", Status = IdentityMappingStatus.Confirmed });
                var dup = await Assert.ThrowsAsync<DbUpdateException>(() => ai.SaveChangesAsync());
                Assert.Equal(PostgresErrorCodes.UniqueViolation, (dup.InnerException as PostgresException)?.SqlState);
            }

            await using var first = Context(cs);
            await using var second = Context(cs);
            var mine = await first.EmployeeExternalIdentities.SingleAsync(i => i.EmployeeRowId == "e2");
            Assert.Equal(IdentityMappingStatus.Proposed, mine.Status);
            var version = mine.ConcurrencyVersion;
            var theirs = await second.EmployeeExternalIdentities.SingleAsync(i => i.EmployeeRowId == "e2");
            mine.Status = IdentityMappingStatus.Confirmed;
            await first.SaveChangesAsync();
            Assert.Equal(version + 1, mine.ConcurrencyVersion);
            theirs.Status = IdentityMappingStatus.Rejected;
            await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => second.SaveChangesAsync());
        });
    }

    static async Task WithEmptyDatabase(Func<string, Task> test)
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var db = "ai_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {db}", c).ExecuteNonQueryAsync(); }
        try { await test(new NpgsqlConnectionStringBuilder(cs) { Database = db }.ConnectionString); }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {db} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}

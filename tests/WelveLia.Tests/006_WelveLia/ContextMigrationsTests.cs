using Xunit;
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using FluentMigrator.Runner;
using Microsoft.EntityFrameworkCore;
using System.Reflection;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Migrations.DataSet;

namespace WelveLia.Tests.Server;

public class ContextMigrationsTests
{
    static DbContextOptions<T> Options<T>(string cs) where T : DbContext => new DbContextOptionsBuilder<T>().UseNpgsql(cs).Options;

    // The key store's, telemetry's, audit's and file store's own migrations take an empty database to their models.
    [Fact]
    public async Task OwnContexts_MigrateEmptyDatabase_NoPendingModelChanges()
    {
        await WithEmptyDatabase(async dbcs =>
        {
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
        });
    }

    // The FluentMigrator set, run as the server runs it: the data-set property table's unique foreign key
    // becomes a plain index, names of data sets stay unique per org structure, property ids get their mapping table.
    [Fact]
    public async Task FluentMigrations_ReplaceUniqueForeignKeyAndIndexDataSetNames()
    {
        await WithEmptyDatabase(async dbcs =>
        {
            await using var c = new NpgsqlConnection(dbcs); await c.OpenAsync();
            async Task<object?> Sql(string sql) => await new NpgsqlCommand(sql, c).ExecuteScalarAsync();
            await Sql("""
                CREATE SCHEMA "BusinessKit"; CREATE SCHEMA "DataSets";
                CREATE TABLE "BusinessKit"."DataSets" ("Id" serial PRIMARY KEY, "Name" text, "OrgStructureId" uuid);
                CREATE TABLE "DataSets"."ProperyTable" ("Id" serial PRIMARY KEY, "FK_PropertyId" int UNIQUE);
                CREATE TABLE "VersionInfo" ("Version" bigint NOT NULL, "AppliedOn" timestamp, "Description" varchar(1024));
                INSERT INTO "VersionInfo" VALUES (3, now(), 'DynamicTableToDataSetsMigration');
                """);
            // Migration 3 (dynamic tables to data sets) is built from these services but is marked done above: DataSetMigrationTests runs it.
            using (var sp = new ServiceCollection().AddLogging().AddLocalization().AddDbContext<PSDatabaseContext>(o => o.UseNpgsql(dbcs))
                .AddSingleton<WelveLia.Infrastructure.Persistence.Builders.IDataTypeMapper, WelveLia.Infrastructure.Persistence.Builders.Impls.Postgres.PostgresDataTypeMapper>()
                .AddSingleton<WelveLia.Infrastructure.Persistence.Builders.ISqlDialect, WelveLia.Infrastructure.Persistence.Builders.Impls.Postgres.PostgresDialect>()
                .AddFluentMigratorCore()
                .ConfigureRunner(rb => rb.AddPostgres().WithGlobalConnectionString(dbcs).ScanIn(typeof(DropUniqIndex).Assembly).For.Migrations())
                .BuildServiceProvider(false))
                sp.GetRequiredService<IMigrationRunner>().MigrateUp();

            Assert.Equal(0L, await Sql("SELECT count(*) FROM pg_constraint WHERE conname = 'ProperyTable_FK_PropertyId_key'"));
            Assert.Equal(1L, await Sql("SELECT count(*) FROM pg_indexes WHERE indexname = 'IX_ProperyTable_FK_PropertyId'"));
            Assert.Equal(1L, await Sql("SELECT count(*) FROM pg_indexes WHERE indexname = 'IX_ProperyTable_FK_PropertyGuid'"));
            await Sql("INSERT INTO \"DataSets\".\"ProperyTable\" (\"FK_PropertyId\") VALUES (7), (7)");
            await Sql("INSERT INTO \"BusinessKit\".\"PropertyIdMappings\" (\"OldPropertyId\", \"NewPropertyId\") VALUES (1, gen_random_uuid())");
            await Sql("INSERT INTO \"BusinessKit\".\"DataSets\" (\"Name\", \"OrgStructureId\") VALUES ('a', NULL), ('a', gen_random_uuid())");
            var dup = await Assert.ThrowsAsync<PostgresException>(() => Sql("INSERT INTO \"BusinessKit\".\"DataSets\" (\"Name\") VALUES ('a')"));
            Assert.Equal(PostgresErrorCodes.UniqueViolation, dup.SqlState);
        });
    }

    static async Task WithEmptyDatabase(Func<string, Task> test)
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var db = "mig_" + Guid.NewGuid().ToString("N")[..12];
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

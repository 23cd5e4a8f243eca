using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.DynamicTable;
using WelveLia.Infrastructure.Persistence.Builders.Impls.Postgres;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Migrations.DataSet;
using Xunit;

namespace WelveLia.Tests.Server;

public class DataSetMigrationTests
{
    // An old dynamic table with a key column and a text column becomes a catalog data set with its
    // fields and a physical table holding the same rows.
    [Fact]
    public async Task DynamicTable_BecomesCatalogDataSetWithRows()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "ds_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        var dbcs = new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString;
        try
        {
            var options = new DbContextOptionsBuilder<PSDatabaseContext>().UseNpgsql(dbcs).Options;
            var tableId = Guid.NewGuid();
            await using (var db = new PSDatabaseContext(options))
            {
                await db.Database.EnsureCreatedAsync();
                await db.Database.ExecuteSqlRawAsync("CREATE SCHEMA IF NOT EXISTS \"Catalogs\"");
                var type = new PropertyType();
                var text = new BaseType { Name = "Текст", EditorType = "dxTextBox", DataType = "string", PropertyType = type };
                var key = new DynamicField { Id = Guid.NewGuid(), Name = "code", Alias = "Код", IsKey = true, BaseType = text, SortOrder = 0 };
                var title = new DynamicField { Id = Guid.NewGuid(), Name = "title", Alias = "Название", IsMain = true, BaseType = text, SortOrder = 1 };
                key.Cells = [new() { Id = Guid.NewGuid(), Value = "A", RowIndex = 0 }, new() { Id = Guid.NewGuid(), Value = "B", RowIndex = 1 }];
                title.Cells = [new() { Id = Guid.NewGuid(), Value = "Alpha", RowIndex = 0 }, new() { Id = Guid.NewGuid(), Value = "Beta", RowIndex = 1 }];
                db.DynamicTables.Add(new DynamicTable { Id = tableId, Name = "Cities", PropertyType = type, TableNode = new() { Id = Guid.NewGuid() }, DynamicFields = [key, title], Tags = [] });
                await db.SaveChangesAsync();
            }
            await using (var db = new PSDatabaseContext(options))
            {
                var localizer = new StringLocalizer<SharedResource>(new ResourceManagerStringLocalizerFactory(
                    Microsoft.Extensions.Options.Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance));
                new DynamicTableToDataSetsMigration(db, NullLogger<DynamicTableToDataSetsMigration>.Instance,
                    new PostgresDataTypeMapper(localizer), new PostgresDialect()).Up();
            }
            await using (var db = new PSDatabaseContext(options))
            {
                var ds = await db.DataSets.Include(d => d.Fields).SingleAsync(d => d.Id == tableId);
                Assert.Equal("Cities", ds.Name);
                Assert.Contains(ds.Fields, f => f.Name == "title");
                var conn = (NpgsqlConnection)db.Database.GetDbConnection(); await conn.OpenAsync();
                var values = new List<string>();
                await using var r = await new NpgsqlCommand($"SELECT title FROM \"Catalogs\".\"dataset_{tableId}\" ORDER BY title", conn).ExecuteReaderAsync();
                while (await r.ReadAsync()) values.Add(r.GetString(0));
                Assert.Equal(["Alpha", "Beta"], values);
            }
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }

    // A tag of the old table whose name a data-set tag already has: the new data set gets that tag, no second one.
    [Fact]
    public async Task DynamicTableTag_NamedLikeExistingDataSetTag_ReusesIt()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "ds_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        var dbcs = new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString;
        try
        {
            var options = new DbContextOptionsBuilder<PSDatabaseContext>().UseNpgsql(dbcs).Options;
            var tableId = Guid.NewGuid();
            int tagId;
            await using (var db = new PSDatabaseContext(options))
            {
                await db.Database.EnsureCreatedAsync();
                await db.Database.ExecuteSqlRawAsync("CREATE SCHEMA IF NOT EXISTS \"Catalogs\"");
                var tag = new DataSetTag { Name = "Финансы" };
                db.Set<DataSetTag>().Add(tag);
                var text = new BaseType { Name = "Текст", EditorType = "dxTextBox", DataType = "string", PropertyType = new PropertyType() };
                var key = new DynamicField { Id = Guid.NewGuid(), Name = "code", Alias = "Код", IsKey = true, BaseType = text, SortOrder = 0, Cells = [] };
                db.DynamicTables.Add(new DynamicTable { Id = tableId, Name = "Budgets", PropertyType = text.PropertyType, TableNode = new() { Id = Guid.NewGuid() },
                    DynamicFields = [key], Tags = [new DynamicTableTag { Name = "Финансы" }] });
                await db.SaveChangesAsync();
                tagId = tag.Id;
            }
            await using (var db = new PSDatabaseContext(options))
            {
                var localizer = new StringLocalizer<SharedResource>(new ResourceManagerStringLocalizerFactory(
                    Microsoft.Extensions.Options.Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance));
                new DynamicTableToDataSetsMigration(db, NullLogger<DynamicTableToDataSetsMigration>.Instance,
                    new PostgresDataTypeMapper(localizer), new PostgresDialect()).Up();
            }
            await using (var db = new PSDatabaseContext(options))
            {
                var ds = await db.DataSets.Include(d => d.Tags).SingleAsync(d => d.Id == tableId);
                Assert.Equal([tagId], ds.Tags.Select(t => t.Id));
                Assert.Equal(1, await db.Set<DataSetTag>().CountAsync());
            }
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}

using System.Text.Json;
using Mapster;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Infrastructure.Persistence.Builders.Impls.Postgres;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.Repositories;
using WelveLia.Services.DataSets;
using WelveLia.Services.TableManagement;
using Xunit;

namespace WelveLia.Tests.Server;

public class DataSetServiceTests
{
    // A fresh database with the main schema, the data set schemas and a DataSetService over it.
    internal static async Task WithCatalogService(Func<DataSetService, PSDatabaseContext, Task> body)
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "dss_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            var options = new DbContextOptionsBuilder<PSDatabaseContext>().UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options;
            await using var db = new PSDatabaseContext(options);
            await db.Database.EnsureCreatedAsync();
            var localizer = new StringLocalizer<SharedResource>(new ResourceManagerStringLocalizerFactory(
                Microsoft.Extensions.Options.Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance));
            var uow = new UnitOfWork(db, Microsoft.Extensions.Options.Options.Create(new JsonSerializerOptions()), NullLogger<UnitOfWork>.Instance);
            var tables = new TableManagementService(uow, new SqlDatabaseService(db), localizer, NullLogger<TableManagementService>.Instance,
                new PostgresDialect(), new PostgresDataTypeMapper(localizer), db, null!, null!);
            await tables.InitializeAsync();
            await body(new DataSetService(uow, tables, new Mapper(new TypeAdapterConfig())), db);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }

    private static DataSet Cities() => new()
    {
        Id = Guid.NewGuid(), Name = "Cities",
        Fields =
        [
            new() { Id = Guid.NewGuid(), Name = "code", Alias = "Code", DataType = "text", IsPrimaryKey = true, DisplayOrder = 0 },
            new() { Id = Guid.NewGuid(), Name = "title", Alias = "Title", DataType = "text", IsMain = true, DisplayOrder = 1 }
        ]
    };

    private static async Task<List<string>> Codes(PSDatabaseContext db, Guid id)
    {
        var conn = (NpgsqlConnection)db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync();
        var codes = new List<string>();
        await using var r = await new NpgsqlCommand($"SELECT code FROM \"Catalogs\".\"dataset_{id}\" ORDER BY code", conn).ExecuteReaderAsync();
        while (await r.ReadAsync()) codes.Add(r.GetString(0));
        return codes;
    }

    // Rows are deleted by their primary key only; deleting all rows empties the table.
    [Fact]
    public Task DeleteRows_ByKey_ThenAll() => WithCatalogService(async (service, db) =>
    {
        var catalog = Cities();
        await service.CreateDataSetAsync(catalog, DataSetType.Catalog, default);
        await service.AddRowsAsync(catalog.Id, [new() { ["Code"] = "A" }, new() { ["Code"] = "B" }, new() { ["Code"] = "C" }], DataSetType.Catalog, default);

        await service.DeleteRowsAsync(catalog.Id, ["A", "C"], DataSetType.Catalog, default);
        Assert.Equal(["B"], await Codes(db, catalog.Id));
        await service.DeleteAllRowsAsync(catalog.Id, DataSetType.Catalog, default);
        Assert.Empty(await Codes(db, catalog.Id));
    });

    // Field defaults reach the created table: a row given only its key gets the text and the number.
    [Fact]
    public Task CreateDataSet_FieldDefaults_FillOmittedColumns() => WithCatalogService(async (service, db) =>
    {
        var catalog = Cities();
        catalog.Fields[1].DefaultValue = "Unnamed";
        catalog.Fields.Add(new() { Id = Guid.NewGuid(), Name = "size", Alias = "Size", DataType = "integer", DefaultValue = "5", DisplayOrder = 2 });
        await service.CreateDataSetAsync(catalog, DataSetType.Catalog, default);
        await service.AddRowsAsync(catalog.Id, [new() { ["Code"] = "A" }], DataSetType.Catalog, default);

        var conn = (NpgsqlConnection)db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync();
        await using var r = await new NpgsqlCommand($"SELECT title, size FROM \"Catalogs\".\"dataset_{catalog.Id}\"", conn).ExecuteReaderAsync();
        Assert.True(await r.ReadAsync());
        Assert.Equal(("Unnamed", 5L), (r.GetString(0), Convert.ToInt64(r.GetValue(1))));
    });

    // A row naming a column the catalog does not have is refused before anything is written.
    [Fact]
    public Task AddRows_UnknownField_IsRefused() => WithCatalogService(async (service, db) =>
    {
        var catalog = Cities();
        await service.CreateDataSetAsync(catalog, DataSetType.Catalog, default);
        await Assert.ThrowsAsync<BusinessValidationException>(() =>
            service.AddRowsAsync(catalog.Id, [new() { ["Code"] = "A", ["Population"] = 5 }], DataSetType.Catalog, default));
        Assert.Empty(await Codes(db, catalog.Id));
    });

    // The composite key check answers that a key in use is not unique and a free one is.
    [Fact]
    public Task CompositeKey_InUse_IsNotUnique() => WithCatalogService(async (service, _) =>
    {
        var catalog = Cities();
        await service.CreateDataSetAsync(catalog, DataSetType.Catalog, default);
        await service.AddRowsAsync(catalog.Id, [new() { ["Code"] = "A" }], DataSetType.Catalog, default);
        var code = catalog.Fields[0].Id.ToString();
        Assert.False(await service.CheckIsUniqueCompositePrimaryKeyValue(new() { [code] = "A" }, default));
        Assert.True(await service.CheckIsUniqueCompositePrimaryKeyValue(new() { [code] = "B" }, default));
    });

    // Rows of an unknown data set are refused.
    [Fact]
    public Task AddRows_UnknownDataSet_NotFound() => WithCatalogService(async (service, _) =>
        await Assert.ThrowsAsync<NotFoundException>(() =>
            service.AddRowsAsync(Guid.NewGuid(), [new() { ["Code"] = "A" }], DataSetType.Catalog, default)));

    // Tree properties given a structure without data sets are refused, and the owner keeps its old rows.
    [Fact]
    public Task ChangeTreeProperty_Refused_KeepsOldRows() => WithCatalogService(async (_, db) =>
    {
        await db.Database.ExecuteSqlRawAsync("CREATE TABLE \"DataSets\".\"ProperyTable\" (\"FK_PropertyId\" integer); INSERT INTO \"DataSets\".\"ProperyTable\" VALUES (5)");
        var tables = new TableManagementService(null!, new SqlDatabaseService(db), null!, NullLogger<TableManagementService>.Instance, new PostgresDialect(), null!, db, null!, null!);
        await Assert.ThrowsAsync<NotFoundException>(() => tables.ChangeTreePropertyAsync(new(), new() { [5] = [[]] }, default));
        Assert.Equal(1, await db.Database.SqlQueryRaw<int>("SELECT count(*)::int AS \"Value\" FROM \"DataSets\".\"ProperyTable\"").SingleAsync());
    });

    // A relationship between fields saved earlier and no longer tracked is saved without inserting the fields again.
    [Fact]
    public Task AddRelationship_UntrackedFields_Saved() => WithCatalogService(async (service, db) =>
    {
        var parent = Cities();
        var child = Cities();
        child.Name = "Towns";
        await service.CreateDataSetAsync(parent, DataSetType.Catalog, default);
        await service.CreateDataSetAsync(child, DataSetType.Catalog, default);
        db.ChangeTracker.Clear();
        await new DataSetRelationshipRepository(db).AddAsync(new DataSetRelationship
        {
            ParentDataSetId = parent.Id, ChildDataSetId = child.Id,
            ParentFields = [new() { Id = parent.Fields[0].Id }], ChildFields = [new() { Id = child.Fields[0].Id }]
        }, default);
        await db.SaveChangesAsync();
        Assert.Equal(1, await db.DataSetRelationships.CountAsync());
    });
}

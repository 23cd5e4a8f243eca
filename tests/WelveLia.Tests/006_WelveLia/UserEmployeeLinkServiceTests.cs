using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Npgsql;
using WelveLia.AI.Persistence;
using WelveLia.Application.Identity;
using WelveLia.Domain.Identity.Configuration;
using WelveLia.Domain.Identity.Enums;
using WelveLia.Services.Identity;
using Xunit;

namespace WelveLia.Tests.Server;

public class UserEmployeeLinkServiceTests
{
    /// <summary>Employee rows: only "e1" exists.</summary>
    public class Employees : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name == "EmployeeRowIdExistsAsync" ? Task.FromResult((string)args![0]! == "e1") : throw new NotSupportedException(method.Name);
    }

    // A proposal for an existing employee is stored as Suggested with its source and evidence and read back
    // as the user's active link; a proposal for a missing employee row is stored as Conflicted.
    [Fact]
    public async Task Propose_StoresLinkWithSource_AndMissingEmployeeIsConflicted()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var db = "uel_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {db}", c).ExecuteNonQueryAsync(); }
        try
        {
            var options = new DbContextOptionsBuilder<AiDbContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = db }.ConnectionString, o => o.UseVector()).Options;
            UserEmployeeLinkService Service(AiDbContext ai) => new(ai, [], null!, null!,
                DispatchProxy.Create<IEmployeePropertyReader, Employees>(), Options.Create(new IdentityResolutionOptions()),
                null!, NullLogger<UserEmployeeLinkService>.Instance);
            Guid user = Guid.NewGuid(), admin = Guid.NewGuid();
            await using (var ai = new AiDbContext(options))
            {
                var ops = ai.GetService<IMigrationsModelDiffer>()
                    .GetDifferences(null, ai.GetService<IDesignTimeModel>().Model.GetRelationalModel())
                    .Where(o => o is EnsureSchemaOperation
                        || o is CreateTableOperation { Name: "EvvivioUserEmployeeLinks" }
                        || o is CreateIndexOperation { Table: "EvvivioUserEmployeeLinks" }).ToList();
                await ai.GetService<IMigrationCommandExecutor>().ExecuteNonQueryAsync(
                    ai.GetService<IMigrationsSqlGenerator>().Generate(ops, ai.Model), ai.GetService<IRelationalConnection>());
                await Service(ai).ProposeAsync(user, "e1", admin, CancellationToken.None);
                Assert.Equal(IdentityMappingStatus.Conflicted,
                    (await Service(ai).ProposeAsync(Guid.NewGuid(), "gone", admin, CancellationToken.None)).Status);
            }

            await using (var ai = new AiDbContext(options))
            {
                var link = await Service(ai).GetActiveLinkForUserAsync(user, CancellationToken.None);
                Assert.NotNull(link);
                Assert.Equal((IdentityLinkSource.Evvivio, "e1", IdentityMappingStatus.Suggested, admin),
                    (link.Source, link.EmployeeRowId, link.Status, link.ProposedByUserId!.Value));
                Assert.Equal(WelveLia.Application.Identity.Logging.IdentityEvidenceHasher.Hash($"{user}:e1"), link.EvidenceHash);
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

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.AI.Persistence;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using Xunit;

namespace WelveLia.Tests.Server;

public class ArchivedBusinessProcessPurgeRunnerTests
{
    sealed class RecordingPurge : IBusinessProcessPurgeService
    {
        public List<(Guid Id, bool Admin)> Calls { get; } = [];
        public Task<bool> PurgeAsync(Guid businessProcessId, UserDto actor, CancellationToken cancellationToken)
        {
            Calls.Add((businessProcessId, actor.IsAdmin));
            return Task.FromResult(true);
        }
    }

    // Queued ids are purged as the administrator and the emptied queue is dropped; without a queue nothing runs.
    [Fact]
    public async Task PurgesQueuedProcessesThenDropsTheQueue()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "purge_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            var dbcs = new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString;
            await using var db = new AiDbContext(new DbContextOptionsBuilder<AiDbContext>().UseNpgsql(dbcs, o => o.UseVector()).Options);
            var a = Guid.NewGuid(); var b = Guid.NewGuid();
            await db.Database.ExecuteSqlRawAsync("CREATE SCHEMA ai; CREATE TABLE ai.\"ArchivedBusinessProcessPurgeQueue\" (\"BusinessProcessId\" uuid NOT NULL PRIMARY KEY)");
            await db.Database.ExecuteSqlAsync($"INSERT INTO ai.\"ArchivedBusinessProcessPurgeQueue\" VALUES ({a}), ({b})");

            var purge = new RecordingPurge();
            var runner = new ArchivedBusinessProcessPurgeRunner(db, purge, NullLogger<ArchivedBusinessProcessPurgeRunner>.Instance);
            await runner.RunAsync(default);

            Assert.Equal(new[] { a, b }.Order(), purge.Calls.Select(x => x.Id).Order());
            Assert.All(purge.Calls, x => Assert.True(x.Admin));
            Assert.False(await db.Database.SqlQuery<bool>($"SELECT to_regclass('ai.\"ArchivedBusinessProcessPurgeQueue\"') IS NOT NULL AS \"Value\"").SingleAsync());

            await runner.RunAsync(default);
            Assert.Equal(2, purge.Calls.Count);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}

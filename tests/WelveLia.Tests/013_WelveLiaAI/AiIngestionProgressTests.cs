using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Ingestion;
using WelveLia.AI.Services.Memory;
using Xunit;

namespace WelveLia.Tests.AI;

public class AiIngestionProgressTests
{
    // A job moves through its stages on its row: running with a start time, progress counters,
    // warnings kept, and a finished job leaves the cancellation registry.
    [Fact]
    public async Task ProgressReporter_RecordsStagesProgressAndFinish()
    {
        await WithAiTables([typeof(IngestionJob), typeof(WelveLia.AI.Models.Operator.OperatorConnection)], async ai =>
        {
            var job = new IngestionJob { Id = Guid.NewGuid(), BusinessProcessId = Guid.NewGuid(), SourceSystemTag = "csv", Status = IngestionStatus.Queued, BytesTotal = 1000 };
            ai.IngestionJobs.Add(job);
            await ai.SaveChangesAsync();
            var registry = new IngestionCancellationRegistry();
            registry.Register(job.Id);

            using var reporter = new IngestionProgressReporter(ai, job, NullLogger.Instance, registry);
            await reporter.StageAsync(IngestionStage.Writing, default);
            Assert.Equal(IngestionStatus.Running, job.Status);
            await reporter.ReadProgressAsync(new ParseProgress(40, 2, 500, null), job.BytesTotal, default);
            reporter.SetWarnings(["2 строки пропущены"]);
            var snapshot = await reporter.FinishAsync(item => { item.Status = IngestionStatus.Completed; item.Stage = IngestionStage.Done; }, true, default);

            Assert.True(snapshot.IsSuccess);
            Assert.False(registry.IsRunning(job.Id));
            var stored = await IngestionProgressReporter.LoadAsync(ai, job.Id, default);
            Assert.Equal((40L, 2, 500L), (stored.RowsParsed, stored.SkippedRows, stored.BytesRead));
            Assert.Equal(["2 строки пропущены"], stored.Warnings);
            Assert.NotNull(stored.StartedAt);
        });
    }

    // Remember/preference sentences become personal memory once; a sentence with a secret is not kept.
    [Fact]
    public async Task MemoryExtraction_KeepsLastingSentencesWithoutSecrets()
    {
        await WithAiTables([typeof(WelveLia.AI.Models.Memory.PersonalMemoryEntry)], async ai =>
        {
            var service = new MemoryExtractionService(ai, new PrivacyClassifier(), NullLogger<MemoryExtractionService>.Instance);
            const string message = "Запомни: отчёт нужен по понедельникам. Запомни пароль: qwerty123. Какая погода?";
            await service.ExtractAndSaveAsync("u1", message);
            await service.ExtractAndSaveAsync("u1", message);

            var entry = Assert.Single(await ai.PersonalMemories.ToListAsync());
            Assert.Equal("Запомни: отчёт нужен по понедельникам", entry.Content);
            Assert.Equal("u1", entry.UserId);
        });
    }

    // A small CSV becomes an OCEL log: each row an event linked to its "Case" object, the cases
    // readable as traces of the job, and the quality summary counts events, cases and activities.
    [Fact]
    public async Task CsvIngestion_MaterializesAnOcelLog()
    {
        await WithAiTables([typeof(IngestionJob), typeof(WelveLia.AI.Models.Operator.OperatorConnection), typeof(WelveLia.AI.Models.Ocel.ObjectTypeDefinition), typeof(BusinessProcess)], async ai =>
        {
            var store = new WelveLia.AI.Services.Graph.InMemoryOcelEventStore();
            var processId = Guid.NewGuid();
            var job = new IngestionJob { Id = Guid.NewGuid(), BusinessProcessId = processId, SourceSystemTag = "csv" };
            ai.BusinessProcesses.Add(new BusinessProcess { Id = processId, Name = "P" });
            ai.IngestionJobs.Add(job);
            await ai.SaveChangesAsync();
            const string csv = "case_id;activity;timestamp\nC1;Register;2024-01-01 09:00\nC2;Register;2024-01-01 10:00\n" +
                               "C1;Approve;2024-01-01 11:00\nC1;Pay;2024-01-02 09:00\nC2;Reject;2024-01-02 12:00\n";

            using var reader = new EventLogCsvParser().OpenRows(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(csv)));
            var materializer = new WelveLia.AI.Services.Graph.OcelMaterializer(ai, store, NullLogger<WelveLia.AI.Services.Graph.OcelMaterializer>.Instance);
            await using var session = await materializer.BeginAsync(processId, "csv", job.Id);
            await session.WriteAsync(reader.ReadRows().ToList());
            var counts = await session.CompleteAsync();

            Assert.Equal(5, counts.Events);
            var traces = await store.GetTracesByIngestionJobAsync(processId, job.Id, 100);
            Assert.Equal(["Register", "Approve", "Pay"], traces.Single(trace => trace.CaseId == "C1").Events.Select(e => e.ActivityName));
            var quality = await store.GetIngestionQualityAsync(processId, job.Id);
            Assert.Equal((5L, 2L, 4L), (quality.Events, quality.Cases, quality.DistinctActivities));
            Assert.False(IngestionQualityWarnings.IsEmpty(quality));
        });
    }

    /// <summary>Creates only the named AI tables (the full schema needs pgvector) in a fresh database.</summary>
    internal static async Task WithAiTables(Type[] entities, Func<AiDbContext, Task> test)
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var db = "ai_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {db}", c).ExecuteNonQueryAsync(); }
        try
        {
            // The server turns on dynamic JSON for the jsonb dictionaries; here it is the data source's.
            var source = new NpgsqlDataSourceBuilder(new NpgsqlConnectionStringBuilder(cs) { Database = db }.ConnectionString);
            source.EnableDynamicJson();
            await using var dataSource = source.Build();
            await using var ai = new AiDbContext(new DbContextOptionsBuilder<AiDbContext>()
                .UseNpgsql(dataSource, o => o.UseVector()).Options);
            var tables = entities.Select(type => ai.Model.FindEntityType(type)!.GetTableName()).ToList();
            var ops = ai.GetService<IMigrationsModelDiffer>()
                .GetDifferences(null, ai.GetService<IDesignTimeModel>().Model.GetRelationalModel())
                .Where(o => o is EnsureSchemaOperation
                    || o is CreateTableOperation t && tables.Contains(t.Name)
                    || o is CreateIndexOperation i && tables.Contains(i.Table)).ToList();
            await ai.GetService<IMigrationCommandExecutor>().ExecuteNonQueryAsync(
                ai.GetService<IMigrationsSqlGenerator>().Generate(ops, ai.Model), ai.GetService<IRelationalConnection>());
            await test(ai);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {db} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}

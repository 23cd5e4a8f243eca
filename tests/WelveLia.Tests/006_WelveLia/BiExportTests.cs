using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Npgsql;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Audit;
using WelveLia.AI.Services.BiExports;
using WelveLia.AI.Services.BusinessProcesses;
using WelveLia.AI.Services.Graph;
using WelveLia.AI.Services.Ingestion;
using WelveLia.Infrastructure.Ai.BiExports;
using WelveLia.Infrastructure.BackgroundJobs;
using WelveLia.Infrastructure.Utilities;
using WelveLia.Mining.Models;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using Xunit;

namespace WelveLia.Tests.Server;

public class BiExportTests
{
    sealed class Queue : IBiExportJobScheduler { public List<Guid> Ids { get; } = []; public void EnqueueGeneration(Guid exportId) => Ids.Add(exportId); }
    sealed class Audit : IBusinessActivityAudit { public List<BusinessAuditEvent> Events { get; } = []; public Task RecordAsync(BusinessAuditEvent e, CancellationToken ct) { Events.Add(e); return Task.CompletedTask; } }
    sealed class Traces(IReadOnlyList<EventTrace> traces) : IBusinessProcessTraceLoader
    {
        public Task<MergedTraces> LoadAsync(Guid businessProcessId, CancellationToken cancellationToken) => Task.FromResult(new MergedTraces(traces, traces.Sum(t => t.Events.Count), false));
    }

    public class Store : DispatchProxy
    {
        public List<string> Calls { get; } = [];
        protected override object? Invoke(MethodInfo? method, object?[]? args) { Calls.Add(method!.Name); return Task.CompletedTask; }
    }

    // A request queues one export (not twice while pending); the job publishes the log's rows to the BI schema and the export reads Ready.
    [Fact]
    public async Task Requested_export_is_generated_into_the_bi_tables()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "biexp_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            var dbcs = new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString;
            await using var db = new AiDbContext(new DbContextOptionsBuilder<AiDbContext>().UseNpgsql(dbcs, o => o.UseVector()).Options);
            // only the tables this job touches (no pgvector here for the rest of the AI schema)
            var tables = new[] { "BusinessProcesses", "BiExports", "IngestionJobs", "DiscoveryPipelineRuns", "ObjectTypeDefinitions", "InsightSuppressionRules", "NotificationChannels", "PigDirectives", "PigDriftReports" };
            var script = db.Database.GenerateCreateScript();
            var statements = script.Split(";\n").Where(s => tables.Any(t => Regex.IsMatch(s, $@"CREATE TABLE ai\.""{t}""|CREATE (UNIQUE )?INDEX .* ON ai\.""{t}"""))).Select(s => Regex.Replace(s, @",\s*CONSTRAINT ""FK_[^)]*\)[^,)]*REFERENCES[^,]*?(ON DELETE \w+( \w+)?)?(?=,|\n\))", ""));
            await db.Database.ExecuteSqlRawAsync("CREATE SCHEMA IF NOT EXISTS ai;" + string.Join(";\n", statements) + ";");

            var process = new BusinessProcess { Id = Guid.NewGuid(), Name = "Закупка", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
            var empty = new BusinessProcess { Id = Guid.NewGuid(), Name = "Пустой", CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
            db.BusinessProcesses.AddRange(process, empty);
            db.IngestionJobs.Add(new IngestionJob { Id = Guid.NewGuid(), BusinessProcessId = process.Id, SourceSystemTag = "csv", Status = IngestionStatus.Completed, CompletedAt = DateTime.UtcNow, ExpiresAt = DateTime.UtcNow.AddDays(1) });
            await db.SaveChangesAsync();

            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:PSDatabase"] = dbcs }).Build();
            var publisher = new BiExportTablePublisher(config, Options.Create(new BiExportOptions()), NullLogger<BiExportTablePublisher>.Instance);
            var queue = new Queue(); var audit = new Audit(); var clock = new DateTimeProvider(); var sources = new BiExportSources(db);
            var service = new BiExportService(db, sources, queue, publisher, audit, clock, NullLogger<BiExportService>.Instance);
            var user = Guid.NewGuid();

            Assert.Equal(BiExportRequestOutcome.ProcessNotFound, (await service.RequestAsync(Guid.NewGuid(), user, default)).Outcome);
            Assert.Equal(BiExportRequestOutcome.NoSources, (await service.RequestAsync(empty.Id, user, default)).Outcome);
            var requested = await service.RequestAsync(process.Id, user, default);
            Assert.Equal(BiExportRequestOutcome.Accepted, requested.Outcome);
            Assert.Equal("queued", requested.View.State);
            await service.RequestAsync(process.Id, user, default);
            var exportId = Assert.Single(queue.Ids);

            // a generation that fails reads as failed; one a restart cuts short (left Processing) reads as interrupted; each is queued again
            await new BiExportGenerationJob(db, sources, null!, publisher, audit, clock, NullLogger<BiExportGenerationJob>.Instance).RunAsync(exportId, default);
            Assert.Equal("failed", (await service.GetAsync(process.Id, default))!.ErrorCode);
            await service.RequestAsync(process.Id, user, default);
            (await db.BiExports.SingleAsync()).Status = BiExportStatus.Processing;
            await db.SaveChangesAsync();
            Assert.Equal(1, await service.MarkInterruptedAsync(default));
            Assert.Equal("interrupted", (await service.GetAsync(process.Id, default))!.ErrorCode);
            await service.RequestAsync(process.Id, user, default);

            var t0 = new DateTime(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);
            var traces = new[]
            {
                new EventTrace("c1", [new ActivityEvent("Заявка", t0), new ActivityEvent("Согласование", t0.AddHours(2)), new ActivityEvent("Оплата", t0.AddHours(5))]),
                new EventTrace("c2", [new ActivityEvent("Заявка", t0.AddHours(1)), new ActivityEvent("Оплата", t0.AddHours(3))]),
            };
            var job = new BiExportGenerationJob(db, sources, new Traces(traces), publisher, audit, clock, NullLogger<BiExportGenerationJob>.Instance);
            await job.RunAsync(exportId, default);

            var view = await service.GetAsync(process.Id, default);
            Assert.Equal("ready", view!.State);
            Assert.Equal(BiExportStatus.Ready, (await db.BiExports.AsNoTracking().SingleAsync()).Status);
            Assert.Equal([BusinessAuditOutcome.Failure, BusinessAuditOutcome.Success], audit.Events.Select(e => e.Outcome));
            await using var read = new NpgsqlConnection(dbcs); await read.OpenAsync();
            var rows = (long)(await new NpgsqlCommand(view.Queries!.EventLog.Replace("SELECT *", "SELECT count(*)"), read).ExecuteScalarAsync())!;
            Assert.Equal(5, rows);

            // the purge drops the BI tables and the OCEL log, then the process row, and audits it
            var store = DispatchProxy.Create<IOcelEventStore, Store>();
            var purge = new BusinessProcessPurgeService(db, store, publisher, audit);
            Assert.True(await purge.PurgeAsync(process.Id, new UserDto(user, null, ""), default));
            Assert.False(await purge.PurgeAsync(process.Id, new UserDto(user, null, ""), default));
            Assert.Equal([nameof(IOcelEventStore.DeleteByBusinessProcessAsync)], ((Store)(object)store).Calls);
            Assert.False(await db.BusinessProcesses.AnyAsync(p => p.Id == process.Id));
            Assert.Equal(BusinessAuditAction.ProcessDeleted, audit.Events[^1].Action);
            Assert.Null(await new NpgsqlCommand($"SELECT to_regclass('{BiExportTables.Qualified(BiExportTables.EventLog(1))}')::text", read).ExecuteScalarAsync() as string);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}

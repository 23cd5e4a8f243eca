using System.IO.Compression;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.Domain.Core.Telemetry;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Telemetry;
using Xunit;

namespace WelveLia.Tests.Server;

public class AnalyticMetricsTests
{
    sealed class Audit : ISecurityAuditService
    {
        public List<string> Calls = [];
        public Task<AuditSecurityRecordsResponse> GetSecurityRecords(AuditSecurityRecordsRequest r, CancellationToken c = default) => throw new NotSupportedException();
        Task Add(string level, string? message) { Calls.Add(level + ": " + message); return Task.CompletedTask; }
        public Task LogInfo<T>(SecurityLogArguments<T> a, CancellationToken c = default) where T : struct, Enum => Add("info", a.Message);
        public Task LogWarning<T>(SecurityLogArguments<T> a, CancellationToken c = default) where T : struct, Enum => Add("warning", a.Message);
        public Task LogError<T>(SecurityLogArguments<T> a, CancellationToken c = default) where T : struct, Enum => Add("error", a.Message);
    }

    // A struct: the server's marker scan, which registers classes, leaves it out when a test starts the server here.
    readonly struct Source(string name, string? text) : IAnalyticMetricsSource
    {
        public string Name => name;
        public string Extension => ".csv";
        public async ValueTask LoadMetrics(Stream d, CancellationToken c)
        {
            if (text is null) throw new InvalidOperationException("source down");
            await d.WriteAsync(Encoding.UTF8.GetBytes(text), c);
        }
    }

    sealed class Storage : IQuarterlyMetricsArchiveStorage
    {
        public string GetPath(CalendarQuarter q) => $"{q.Year}-{q.Quarter}";
        public Stream OpenWrite(CalendarQuarter q) => throw new NotSupportedException();
        public Stream OpenRead(CalendarQuarter q) => new MemoryStream(Encoding.UTF8.GetBytes($"q{q.Year}/{q.Quarter}"));
        public void Delete(CalendarQuarter q) { }
    }

    // The export writes every working source and every finished quarter into one zip; a failing source
    // is only listed in the manifest and the export is audited as a warning.
    [Fact]
    public async Task Collect_SkipsFailedSource_WritesQuarters_AuditsWarning()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "am_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var tel = new TelemetryDbContext(new DbContextOptionsBuilder<TelemetryDbContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await tel.Database.MigrateAsync();
            tel.MetricsQuarters.Add(new MetricsQuarter { Year = 2026, Quarter = 1, StartedAt = DateTimeOffset.UtcNow.AddDays(-100), EndedAt = DateTimeOffset.UtcNow.AddDays(-10), StartSnapshot = [] });
            tel.MetricsQuarters.Add(new MetricsQuarter { Year = 2026, Quarter = 2, StartedAt = DateTimeOffset.UtcNow.AddDays(-10), StartSnapshot = [] });
            await tel.SaveChangesAsync();
            var audit = new Audit();
            var collector = new AnalyticMetricsCollector(audit, [new Source("cpu", "a,b"), new Source("ram", null)], tel, new Storage(),
                NullLogger<AnalyticMetricsCollector>.Instance);
            var zip = new MemoryStream();

            await collector.Collect(zip, default);

            using var archive = new ZipArchive(new MemoryStream(zip.ToArray()));
            var names = archive.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("cpu.csv", names);
            Assert.Equal(0, archive.GetEntry("ram.csv")!.Length); // opened before the failure, closed empty
            Assert.Single(names, n => n.StartsWith("quarters/"));
            using var manifest = new StreamReader(archive.Entries.Single(e => e.FullName.EndsWith("manifest.json")).Open());
            Assert.Contains("ram", manifest.ReadToEnd());
            Assert.Equal(["warning: UX-analysis metrics exported with 1 failed source(s)."], audit.Calls);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}

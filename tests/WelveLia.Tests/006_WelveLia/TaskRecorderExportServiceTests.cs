using System.Globalization;
using System.Reflection;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Models.Audit;
using WelveLia.Domain.Common.Enums;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Constants;
using WelveLia.Services.TaskMining;
using WelveLia.Shared.Enums;
using Xunit;

namespace WelveLia.Tests.Server;

public class TaskRecorderExportServiceTests
{
    sealed class AuditCalls : ISecurityAuditService
    {
        public List<string> Calls { get; } = [];
        public Task<AuditSecurityRecordsResponse> GetSecurityRecords(AuditSecurityRecordsRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task LogInfo<T>(SecurityLogArguments<T> a, CancellationToken c = default) where T : struct, Enum { Calls.Add($"{a.Action}:{a.ActionResult}"); return Task.CompletedTask; }
        public Task LogWarning<T>(SecurityLogArguments<T> a, CancellationToken c = default) where T : struct, Enum => throw new NotSupportedException();
        public Task LogError<T>(SecurityLogArguments<T> a, CancellationToken c = default) where T : struct, Enum => throw new NotSupportedException();
    }

    static UserEvent Ev(int s, EventType type, string content) => new()
    {
        EventType = type, EventTime = new DateTime(2026, 1, 1, 10, 0, s, DateTimeKind.Utc),
        ProcessName = "excel", WindowTitle = "w", ControlType = "button", ControlContent = content
    };

    // Runs the body over a fresh PostgreSQL database (EnsureCreated); skipped without WELVELIA_TEST_PG.
    static async Task WithDb(Func<PSDatabaseContext, Task> body)
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "tre_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            await body(db);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }

    static StringLocalizer<SharedResource> Localizer() => new(new ResourceManagerStringLocalizerFactory(
        Microsoft.Extensions.Options.Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance));

    // A record becomes an RPA script of its steps; from a project log, the hidden events stay out.
    [Fact]
    public Task RpaScript_FromRecordAndFromProjectLogWithoutHiddenEvents() => WithDb(async db =>
    {
        var record = new UserTaskRecord
        {
            StartTime = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc), EndTime = new DateTime(2026, 1, 1, 10, 1, 0, DateTimeKind.Utc),
            RecordMetadata = [], UserEvents = [Ev(0, EventType.LeftClick, "save-button"), Ev(3, EventType.TypeInto, "total-field")]
        };
        var project = new TaskRecorderProject { Name = "p", SearchSettings = new ProcessSearchSettings { ProcessNames = [], EventMask = new() } };
        db.AddRange(record, project);
        await db.SaveChangesAsync();
        var log = new TaskRecordService(NullLogger<TaskRecordService>.Instance, null!, null!, null!, null!)
            .ParseTaskRecordToLog<TaskRecorderProjectLog, TaskRecorderProjectLogNode, TaskRecorderProjectLogEvent>(record, new UserEventMaskSetting());
        log.TaskRecordProjectId = project.Id;
        log.LogEvents.Single(e => e.Info == "save-button").IsHidden = true;
        db.TaskRecorderProjectLogs.Add(log);
        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();
        var audit = new AuditCalls();
        var service = new TaskRecorderExportService(null!, db, null!, audit, Localizer(), null!, null!, null!, null!, null!, null!, null!,
            NullLogger<TaskRecorderExportService>.Instance);

        var visible = await service.GenerateTaskRecordRpaScript(new GenerateRpaScriptRequest { ProjectLogId = log.Id, FileName = "invoice" });
        db.ChangeTracker.Clear();
        var whole = await service.GenerateTaskRecordRpaScript(new GenerateRpaScriptRequest { LogId = record.Id, FileName = "invoice" });

        var wholeXml = System.Text.Encoding.UTF8.GetString(whole);
        var visibleXml = System.Text.Encoding.UTF8.GetString(visible);
        Assert.Contains("<Name>invoice</Name>", wholeXml);
        Assert.Contains("save-button", wholeXml);
        Assert.Contains("total-field", wholeXml);
        Assert.DoesNotContain("save-button", visibleXml);
        Assert.Contains("total-field", visibleXml);
        Assert.Equal(["Export:Success", "Export:Success"], audit.Calls);
    });

    // Answers each call of T through one function (for the few members a service calls).
    public class Fake<T> : DispatchProxy
    {
        Func<MethodInfo, object?> f = null!;
        protected override object? Invoke(MethodInfo? m, object?[]? a) => f(m!);
        public static T Of(Func<MethodInfo, object?> f) { var p = Create<T, Fake<T>>(); ((Fake<T>)(object)p!).f = f; return p; }
    }

    // A record series' project log is exported to a Word report: its steps and their events, in order.
    [Fact]
    public Task DasReport_HoldsTheLogsStepsAndEvents() => WithDb(async db =>
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var project = new TaskRecorderProject { Name = "invoices", SearchSettings = new ProcessSearchSettings { ProcessNames = [], EventMask = new() } };
        var log = new TaskRecorderProjectLog { CreatedAt = DateTime.UtcNow };
        project.Logs.Add(log);
        foreach (var (i, action, info) in new[] { (1, "Save invoice", "save-button"), (2, "Fill total", "total-field") })
        {
            var node = new TaskRecorderProjectLogNode { Id = Guid.NewGuid(), NodeType = LogNodeType.Record,
                Action = new TaskRecorderProjectAction { Name = action, Project = project }, EventTime = new DateTime(2026, 1, 1, 10, 0, i, DateTimeKind.Utc) };
            log.Nodes.Add(node);
            log.LogEvents.Add(new TaskRecorderProjectLogEvent { Type = "Copy", EventMask = "mask " + info, Info = info,
                MarkedEventNodeId = node.Id, EventTime = node.EventTime });
        }
        db.Add(project);
        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();
        var estimates = Fake<IProcessEstimateService>.Of(_ => Task.FromResult(new ExtendedFteProcessEstimate()));
        var projects = Fake<ITaskRecorderProjectService>.Of(_ => Task.FromResult(new List<string> { "excel/Book1" }));
        var audit = new AuditCalls();
        var service = new TaskRecorderExportService(null!, db, projects, audit, Localizer(), estimates, null!, null!, null!, null!, null!, null!,
            NullLogger<TaskRecorderExportService>.Instance);

        var bytes = await service.ExportDas(new ExportDasDto(project.Id, [log.Id], "das", null, true, true, false, null!), default);

        using var doc = WordprocessingDocument.Open(new MemoryStream(bytes), false);
        var lines = doc.MainDocumentPart!.Document.Body!.Elements<Paragraph>().Select(p => p.InnerText).ToList();
        Assert.Equal(["invoices", "Save invoice", "Fill total", "Save invoice", "mask save-button", "Fill total", "mask total-field"], lines);
        Assert.Equal(["Export:Success"], audit.Calls);
    });
}

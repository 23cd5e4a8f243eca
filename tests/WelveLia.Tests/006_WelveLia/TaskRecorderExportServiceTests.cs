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
using WelveLia.Services;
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

    // A log that comes back to an earlier action gives the DAR its steps once each, in the order first met.
    [Fact]
    public void DarSteps_LogRevisitingAnAction()
    {
        var actions = new[] { "open", "fill", "check" }.Select(n => new TaskRecorderProjectAction { Id = Guid.NewGuid(), Name = n }).ToArray();
        var log = new TaskRecorderProjectLog { Nodes = new[] { 0, 1, 2, 1 }.Select(i => new TaskRecorderProjectLogNode { Action = actions[i] }).ToList() };
        var steps = WelveLia.Services.TaskMining.Export.DarDocumentSections.BuildFlatTreeFromMultipleLogs([log]);
        Assert.Equal(["open", "fill", "check"], steps.Select(s => s.ActionName));
    }

    // In the algorithmic map, a log that ends below the top row is routed into the end node where it stands.
    [Fact]
    public void AlgorithmicMap_RouteFromALowerRowEndsAtTheEndNode()
    {
        var actions = new[] { "open", "fill", "check" }.Select(n => new TaskRecorderProjectAction { Id = Guid.NewGuid(), Name = n }).ToArray();
        TaskRecorderProjectLog Log(params int[] steps) => new() { Nodes = steps.Select(i => new TaskRecorderProjectLogNode { NodeType = LogNodeType.Task, Action = actions[i], ActionId = actions[i].Id }).ToList() };
        var project = new TaskRecorderProject { Name = "p", Logs = [Log(0, 1), Log(2)] };

        var map = MapCompilationService.GenerateAlgorithmicMap(project, new TaskRecorderProjectExportParametersModel(), new NotationElementIds());

        var end = map.Children.Single(n => n.Type == "end_event_none");
        var route = map.Connectors.Single(c => c.EndNodeId == end.Id && c.Waypoints.Count > 0).Waypoints;
        Assert.Equal((end.X, end.Y), (route[^1].X, route[^1].Y));
        Assert.Equal(end.X - 10, route[1].X);
    }
}

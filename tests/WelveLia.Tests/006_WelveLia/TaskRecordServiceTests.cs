using Mapster;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.TaskMining;
using Xunit;

namespace WelveLia.Tests.Server;

public class TaskRecordServiceTests
{
    static UserEventRequest Ev(int s, string process) => new()
    {
        EventType = default, EventTime = new DateTime(2026, 1, 1, 10, 0, s, DateTimeKind.Utc),
        ProcessName = process, WindowTitle = "w", ControlType = "button", ControlContent = "ok", AdditionalInfo = "{}", XPath = ""
    };

    // A recorder's task record is stored with its metadata and events and joins the projects of its series once.
    [Fact]
    public async Task TaskRecord_StoredAndLinkedToSeriesProjectsOnce()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "trs_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            var project = new TaskRecorderProject
            {
                Name = "p",
                SearchSettings = new ProcessSearchSettings
                {
                    ProcessNames = [], EventMask = new(), SearchOnlyStartSequence = true,
                    UserEventMasks = [new UserEventMaskSetting { ProcessName = true, EventMask = "<*>,<excel>,<*>,<*>,<*>" }]
                }
            };
            var series = new TaskRecordSeries { Title = "s", TaskRecorderProjects = [project] };
            db.TaskRecordSeriesList.Add(series);
            await db.SaveChangesAsync();
            var localizer = new StringLocalizer<SharedResource>(new ResourceManagerStringLocalizerFactory(
                Microsoft.Extensions.Options.Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance));
            var service = new TaskRecordService(NullLogger<TaskRecordService>.Instance, new Mapper(new TypeAdapterConfig()), db, null!,
                new ProjectSearchSettingsService(db, localizer));
            var sync = Guid.NewGuid();

            var id = await service.CreateTaskRecord(new CreateUserTaskRecordRequest
            {
                TaskRecordSeriesId = series.Id, SynchronisationId = sync, SynchronisationTimeCompensation = TimeSpan.FromSeconds(2),
                StartTime = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc), EndTime = new DateTime(2026, 1, 1, 10, 1, 0, DateTimeKind.Utc),
                RecordMetadata = [new MetadataDimensional { UserName = "u", MachineName = "m", Guid = "g", OsVersion = "w", RecorderVersion = "1" }],
                UserEvents = [Ev(0, "excel"), Ev(5, "excel")]
            });
            await service.AddLogToProjectBySynchronisationId(sync);
            await service.AddLogToProjectBySynchronisationId(sync);

            var record = await db.UserTaskRecords.Include(r => r.UserEvents).ThenInclude(e => e.MetadataDimensional).SingleAsync(r => r.Id == id);
            Assert.Equal([2, 7], record.UserEvents.Select(e => e.EventTime.Second).Order());
            Assert.All(record.UserEvents, e => Assert.Equal("u", e.MetadataDimensional.UserName));
            Assert.Equal(id, (await db.TaskRecorderProjectLogs.SingleAsync(l => l.TaskRecordProjectId == project.Id)).SourceRecordId);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }

    // A record becomes a log whose events carry the masked fields and one event node each, spanning first to last event.
    [Fact]
    public void ParseTaskRecordToLog_MasksEventsAndSpansDuration()
    {
        var service = new TaskRecordService(NullLogger<TaskRecordService>.Instance, null!, null!, null!, null!);
        var shot = Guid.NewGuid();
        var record = new UserTaskRecord
        {
            Id = 7, StartTime = DateTime.UtcNow, RecordMetadata = [],
            UserEvents =
            [
                new UserEvent { Id = 2, EventTime = new DateTime(2026, 1, 1, 10, 5, 30), ProcessName = "excel", ControlContent = "b", ScreenshotId = shot },
                new UserEvent { Id = 1, EventTime = new DateTime(2026, 1, 1, 10, 0, 0), ProcessName = "word", ControlContent = "a" }
            ]
        };

        var log = service.ParseTaskRecordToLog<TaskRecorderProjectLog, TaskRecorderProjectLogNode, TaskRecorderProjectLogEvent>(
            record, new UserEventMaskSetting { ProcessName = true });

        Assert.Equal(TimeSpan.FromSeconds(330), log.LogDuration);
        Assert.Equal(["<*>, <word>, <*>, <*>, <*>", "<*>, <excel>, <*>, <*>, <*>"], log.LogEvents.Select(e => e.EventMask));
        Assert.Equal(shot, log.LogEvents.Last().ScreenshotId);
        Assert.All(log.Nodes, n => Assert.Equal(LogNodeType.TaskRecorderEvent, n.NodeType));
        Assert.Equal(7, log.SourceRecordId);
    }
}

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.TaskMining;
using Xunit;

namespace WelveLia.Tests.Server;

public class TaskRecorderProjectLogServiceTests
{
    static async Task OnFreshDb(Func<PSDatabaseContext, Task> test)
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "plog_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            await test(db);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }

    static TaskRecorderProjectLogService Service(PSDatabaseContext db) =>
        new(db, NullLogger<TaskRecorderProjectLogService>.Instance, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!);

    // Splitting a log writes a new log with the events after the chosen one; both are read back.
    [Fact]
    public Task SplitLog_WritesNewLog_ReadBack() => OnFreshDb(async db =>
    {
        var project = new TaskRecorderProject { Name = "p", SearchSettings = new ProcessSearchSettings { ProcessNames = [], EventMask = new() } };
        var t = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);
        var events = Enumerable.Range(0, 3).Select(i => new TaskRecorderProjectLogEvent
            { Id = Guid.NewGuid(), Type = "click", EventMask = "m", EventTime = t.AddMinutes(5 * i) }).ToList();
        var log = new TaskRecorderProjectLog { Id = Guid.NewGuid(), CreatedAt = t, LogEvents = events };
        project.Logs.Add(log);
        db.TaskRecorderProjects.Add(project);
        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();

        var service = Service(db);
        await service.SplitLogByEvents(log.Id, [events[1].Id]);
        db.ChangeTracker.Clear();

        var logs = await service.GetProjectLogs(project.Id);
        Assert.Equal(2, logs.Count);
        var kept = await service.GetProjectLogDetails(log.Id);
        Assert.Equal(2, kept.LogEvents.Count);
        var newLog = await db.TaskRecorderProjectLogs.Include(x => x.LogEvents).SingleAsync(x => x.Id != log.Id);
        Assert.Equal(events[2].Id, Assert.Single(newLog.LogEvents).Id);
    });
}

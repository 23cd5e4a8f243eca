using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Hubs;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.TaskMining;
using Xunit;

namespace WelveLia.Tests.Server;

public class DarkRecorderServiceTests
{
    sealed class Clock : IDateTimeProvider
    {
        public DateTime UtcNow { get; set; } = new(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);
        public DateTimeOffset UtcNowOffset => UtcNow;
        public DateTime Now => UtcNow;
    }

    sealed class NoTransfers : IClickhouseTransferService
    {
        public Task ClickhouseTransferWorkingPrograms() => Task.CompletedTask;
        public Task ScheduleTransferWorkingPrograms(TimeSpan delay) => Task.CompletedTask;
        public Task ClickhouseTransferRecorderDepartments() => Task.CompletedTask;
        public Task ScheduleTransferRecorderDepartments(TimeSpan delay) => Task.CompletedTask;
    }

    static async Task OnFreshDb(Func<PSDatabaseContext, TaskRecorder, TaskRecorder, Task> test)
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "drsv_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            var auth = new TaskRecorderAuthService(db, new Clock(), new TaskRecordersResolver(), null!, new NoTransfers());
            var a = await auth.RegisterNewRecorder("pc-1", "dev-1", new RegisterTaskRecorderRequest { TimeZoneId = "UTC", MachineName = "pc-1", DeviceId = "dev-1" });
            var b = await auth.RegisterNewRecorder("pc-2", "dev-2", new RegisterTaskRecorderRequest { TimeZoneId = "UTC", MachineName = "pc-2", DeviceId = "dev-2" });
            a.Department = "Sales"; b.Department = "Finance";
            foreach (var (r, p) in new[] { (a, "excel"), (a, "excel"), (b, "word") })
                db.ActivityEvents.Add(new ActivityDimensional { Recorder = r, ProcessName = p, ActiveWindow = "w", ExecutablePath = p + ".exe", VersionApp = "1" });
            await db.SaveChangesAsync();
            await test(db, a, b);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }

    static DarkRecorderService Service(PSDatabaseContext db) => new(db, null!, null!, new Mapper(), null!, null!, null!, null!);

    // Activity events are read back for one recorder only when its id is given, for all otherwise.
    [Fact]
    public Task ActivityEvents_FilterByRecorder() => OnFreshDb(async (db, a, b) =>
    {
        var one = await Service(db).GetActivityEvents(new ActivityEventsFilter { RecorderId = a.GuidIdentifier });
        Assert.Equal(2, one.TotalCount);
        Assert.All(one.Data, e => Assert.Equal("excel", e.ProcessName));
        Assert.Equal(3, (await Service(db).GetActivityEvents(new ActivityEventsFilter())).TotalCount);
    });

    // Activity programs are the distinct department/program pairs seen in the events.
    [Fact]
    public Task ActivityPrograms_AreDistinctPairs() => OnFreshDb(async (db, a, b) =>
    {
        var programs = (await Service(db).GetActivityPrograms(new ActivityEventsFilter())).OrderBy(p => p.Name).ToList();
        Assert.Equal([new ActivityProgram("Sales", "excel"), new ActivityProgram("Finance", "word")], programs);
    });

    // Hiding returns only recorders not hidden before, keyed by id, and they drop out of the default list.
    [Fact]
    public Task HideRecorders_ReturnsNewlyHidden() => OnFreshDb(async (db, a, b) =>
    {
        var service = new TaskRecorderService(db, null!, null!, null!, new TaskRecordersResolver(), null!, new Clock(), null!, null!, null!, null!, null!, null!, null!, null!);
        var hidden = await service.HideRecorders([a.Id]);
        Assert.Equal((a.Id, a.GuidIdentifier), hidden[a.Id]);
        Assert.Equal([b.Id, a.Id], (await service.HideRecorders([a.Id, b.Id])).Keys.Concat([a.Id]));
        Assert.False(await db.TaskRecorders.AsNoTracking().AnyAsync());
    });
}

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Npgsql;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Hubs;
using WelveLia.Infrastructure.Caching;
using WelveLia.Infrastructure.Caching.Providers;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.Core.License.TM;
using WelveLia.Services.TaskMining;
using Xunit;

namespace WelveLia.Tests.Server;

public class TaskRecorderServiceTests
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

    static async Task OnFreshDb(Func<PSDatabaseContext, TaskRecorderService, Clock, Task> test)
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "trsv_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            var clock = new Clock();
            var service = new TaskRecorderService(db, null!, new TMLicensesService(db, clock, null!, null!), null!, new TaskRecordersResolver(),
                null!, clock, new MemoryCacheService(new MemoryCache(new MemoryCacheOptions()), new CacheSyncService()),
                null!, null!, null!, new NoTransfers(), null!, null!, null!);
            await test(db, service, clock);
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }

    // A registered recorder's heartbeat goes through the cache and is stored on the recorder by the periodic job.
    [Fact]
    public Task RegisteredRecorder_HeartbeatIsStored() => OnFreshDb(async (db, service, clock) =>
    {
        var recorder = await new TaskRecorderAuthService(db, clock, new TaskRecordersResolver(), null!, new NoTransfers())
            .RegisterNewRecorder("pc-1", "dev-1", new RegisterTaskRecorderRequest { TimeZoneId = "UTC", MachineName = "pc-1", DeviceId = "dev-1" });
        clock.UtcNow = clock.UtcNow.AddMinutes(30);

        await service.CacheRecorderHeartbeat(new TaskRecorderHeartbeatRequest { RecorderGuid = recorder.GuidIdentifier, RecorderVersion = "2.5.1", TimeZoneId = "UTC" });
        await service.PutRecordersHeartbeatFromCache();

        var stored = await db.TaskRecorders.AsNoTracking().SingleAsync(x => x.GuidIdentifier == recorder.GuidIdentifier);
        Assert.Equal("2.5.1", stored.Version);
        Assert.Equal(clock.UtcNow, stored.LastSeen.ToUniversalTime());
    });

    // A recorder the server does not know is refused when it asks for its info.
    [Fact]
    public Task UnknownRecorder_IsRefused() => OnFreshDb(async (db, service, clock) =>
        await Assert.ThrowsAsync<NotFoundException>(() => service.GetRecorderInfo(Guid.NewGuid())));

    // The recorder list's position filter matches exactly, case included; no position never matches.
    [Fact]
    public void PositionFilter_MatchesExactly()
    {
        string[] filter = ["Clerk"];
        Assert.True(TaskRecorderService.IsPositionContainedInFilter(new() { Position = "Clerk" }, filter));
        Assert.False(TaskRecorderService.IsPositionContainedInFilter(new() { Position = "clerk" }, filter));
        Assert.False(TaskRecorderService.IsPositionContainedInFilter(new(), filter));
    }
}

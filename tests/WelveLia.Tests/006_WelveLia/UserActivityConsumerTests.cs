using System.Threading.Channels;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using WelveLia.Application.Common.Caching;
using WelveLia.Hubs;
using WelveLia.Infrastructure.Caching;
using WelveLia.Infrastructure.Caching.Providers;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.RawSqlService;
using WelveLia.Services.TaskMining.HostedServices;
using Xunit;

namespace WelveLia.Tests.Server;

public class UserActivityConsumerTests
{
    private sealed class Writer(bool fail) : IRawSqlWriter
    {
        public List<int> Batches { get; } = [];

        public Task<long> InsertActivityEvents(IReadOnlyCollection<CreateUserActivityRequest> userActivity, CancellationToken ct = default)
        {
            if (fail) throw new InvalidOperationException("raw store down");
            Batches.Add(userActivity.Count);
            return Task.FromResult((long)userActivity.Count);
        }

        public Task InsertTaskRecords(IReadOnlyCollection<CreateUserTaskRecordRequest> taskRecords, CancellationToken ct = default)
        {
            Batches.Add(taskRecords.Count);
            return Task.CompletedTask;
        }
    }

    private static async Task<ICacheService> Consume(Writer writer, params int[] lists)
    {
        var cache = new MemoryCacheService(new MemoryCache(new MemoryCacheOptions()), new CacheSyncService());
        var provider = new ServiceCollection().AddSingleton<IRawSqlWriter>(writer).AddSingleton<ICacheService>(cache).BuildServiceProvider();
        var channel = Channel.CreateUnbounded<List<CreateUserActivityRequest>>();
        foreach (var n in lists)
            channel.Writer.TryWrite(Enumerable.Range(0, n).Select(i => new CreateUserActivityRequest { TaskRecorderId = i }).ToList());
        channel.Writer.Complete();

        var service = new UserActivityConsumerBackgroundService(provider, channel.Reader, NullLogger<UserActivityConsumerBackgroundService>.Instance);
        await service.StartAsync(default);
        // The loop ends once the completed channel is drained.
        await service.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(10));
        return cache;
    }

    [Fact]
    public async Task RequestListsAreWrittenInBatchesOfAtLeastAThousand()
    {
        var writer = new Writer(false);
        await Consume(writer, 990, 50, 1000);

        // Whole lists are added: 990 + 50 closes the first batch, the next list is a batch of its own.
        Assert.Equal([1040, 1000], writer.Batches);
    }

    [Fact]
    public async Task AFailedWriteMarksTheRawStoreUnhealthy()
    {
        var cache = await Consume(new Writer(true), 1000);

        Assert.True(cache.TryGetValue<bool>("clickhouse:health:status", out var healthy));
        Assert.False(healthy);
    }

    // A stop while a batch waits for more input still writes what was read, and marks no failure.
    [Fact]
    public async Task StoppingWritesWhatWasAlreadyRead()
    {
        var writer = new Writer(false);
        var cache = new MemoryCacheService(new MemoryCache(new MemoryCacheOptions()), new CacheSyncService());
        var provider = new ServiceCollection().AddSingleton<IRawSqlWriter>(writer).AddSingleton<ICacheService>(cache).BuildServiceProvider();
        var activities = Channel.CreateUnbounded<List<CreateUserActivityRequest>>();
        var records = Channel.CreateUnbounded<CreateUserTaskRecordRequest>();
        activities.Writer.TryWrite([new CreateUserActivityRequest { TaskRecorderId = 1 }, new CreateUserActivityRequest { TaskRecorderId = 2 }]);
        records.Writer.TryWrite(new CreateUserTaskRecordRequest());

        async Task RunUntilRead(BackgroundService service, Func<int> queued)
        {
            await service.StartAsync(default);
            while (queued() > 0)
                await Task.Delay(50);
            await service.StopAsync(default);
        }
        await RunUntilRead(new UserActivityConsumerBackgroundService(provider, activities.Reader,
            NullLogger<UserActivityConsumerBackgroundService>.Instance), () => activities.Reader.Count);
        await RunUntilRead(new TaskRecordConsumerBackgroundService(provider, records.Reader,
            NullLogger<TaskRecordConsumerBackgroundService>.Instance, new TaskRecordersResolver(), null!), () => records.Reader.Count);

        Assert.Equal([2, 1], writer.Batches);
        Assert.False(cache.TryGetValue<bool>("clickhouse:health:status", out _));
    }
}

/*
 * Reads task record requests from a channel in batches and inserts each batch through
 * IRawSqlWriter in a new DI scope. For each record with a series id, it then sends a SignalR event
 * to the connections of the matching recorders. If that record also has a synchronisation id, it
 * adds a log to the project. The outer loop waits until the channel has data, and any error sets a
 * cache flag instead of stopping the service.
 */
using Microsoft.AspNetCore.SignalR;
using WelveLia.Application.Common.Caching;
using WelveLia.Hubs;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.RawSqlService;
using WelveLia.Services.TaskMining.Interfaces;
using System.Threading.Channels;

namespace WelveLia.Services.TaskMining.HostedServices;

public class TaskRecordConsumerBackgroundService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ChannelReader<CreateUserTaskRecordRequest> _channelReader;
    private readonly ILogger<TaskRecordConsumerBackgroundService> _logger;
    private readonly TaskRecordersResolver _resolver;
    private readonly IHubContext<TaskRecorderHub> _hubContext;

    public TaskRecordConsumerBackgroundService(IServiceProvider serviceProvider,
        ChannelReader<CreateUserTaskRecordRequest> channelReader,
        ILogger<TaskRecordConsumerBackgroundService> logger, TaskRecordersResolver resolver,
        IHubContext<TaskRecorderHub> hubContext)
    {
        _serviceProvider = serviceProvider;
        _channelReader = channelReader;
        _logger = logger;
        _resolver = resolver;
        _hubContext = hubContext;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // This returns false once the writer completes and the channel is drained, which ends the
        // service. A stop during the wait throws out of ExecuteAsync, because this call sits
        // outside the try.
        while (await _channelReader.WaitToReadAsync(stoppingToken))
        {
            try
            {
                List<CreateUserTaskRecordRequest> batch = new();
                var batchStart = DateTime.UtcNow;

                // A batch closes at 30 records, 10 seconds or a stop. An empty queue is polled once a
                // second, so a batch can run about a second past the limit.
                while (batch.Count < 30 && (DateTime.UtcNow - batchStart) < TimeSpan.FromSeconds(10) &&
                       !stoppingToken.IsCancellationRequested)
                {
                    if (_channelReader.TryRead(out var taskRecord))
                        batch.Add(taskRecord);
                    else
                        await Task.Delay(1000, stoppingToken).ContinueWith(_ => { }, TaskScheduler.Default);
                }

                if (batch.Count > 0)
                {
                    // One scope serves the whole batch, so the writer and the task record service
                    // share it and are disposed after the notifications.
                    using var scope = _serviceProvider.CreateScope();
                    var rawSqlWriter = scope.ServiceProvider.GetRequiredService<IRawSqlWriter>();
                    // CancellationToken.None keeps a stop from aborting the insert of records
                    // already removed from the channel.
                    await rawSqlWriter.InsertTaskRecords(batch, CancellationToken.None);
                    foreach (var recordRequest in batch.Where(x => x.TaskRecordSeriesId.HasValue))
                    {
                        // A record whose metadata lists recorder 5 reaches every connection id
                        // mapped to recorder 5. The query is lazy and runs when Clients enumerates
                        // it.
                        var connections = _resolver.ConnectedRecorders
                            .Where(x => recordRequest.RecordMetadata.Any(c => c.RecorderId == x.Value.RecorderId))
                            .Select(x => x.Key);
                        // The event is sent once per qualifying record and carries no payload, so
                        // several records in one batch notify the same connections repeatedly.
                        await _hubContext.Clients.Clients(connections).SendAsync("RecordSeriesUpdated", stoppingToken);
                        if (recordRequest.SynchronisationId.HasValue)
                        {
                            var taskRecordService = scope.ServiceProvider.GetRequiredService<ITaskRecordService>();
                            await taskRecordService.AddLogToProjectBySynchronisationId(recordRequest.SynchronisationId
                                .Value);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure here, including notifications, marks the store
                // unhealthy for six minutes. Records already read are not retried.
                _logger.LogError(e, "Error while consume task records requests");
                using var scope = _serviceProvider.CreateScope();
                var cacheService = scope.ServiceProvider.GetRequiredService<ICacheService>();
                await cacheService.SetAsync("clickhouse:health:status", false, TimeSpan.FromMinutes(6),
                    stoppingToken);
            }
        }
    }
}

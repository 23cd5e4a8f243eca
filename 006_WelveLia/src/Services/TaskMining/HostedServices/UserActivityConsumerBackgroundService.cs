/*
 * Gathers lists of user activity requests from a channel into batches and writes each non-empty
 * batch through an IRawSqlWriter resolved from a fresh scope. When reading or writing throws, the
 * error is logged and the cache key "clickhouse:health:status" is set to false for six minutes.
 * The loop then waits for the next items.
 */
using System.Threading.Channels;
using WelveLia.Application.Common.Caching;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.RawSqlService;

namespace WelveLia.Services.TaskMining.HostedServices;

public class UserActivityConsumerBackgroundService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ChannelReader<List<CreateUserActivityRequest>> _channelReader;
    private readonly ILogger<UserActivityConsumerBackgroundService> _logger;

    public UserActivityConsumerBackgroundService(IServiceProvider serviceProvider,
    ChannelReader<List<CreateUserActivityRequest>> channelReader, ILogger<UserActivityConsumerBackgroundService> logger)
    {
        _serviceProvider = serviceProvider;
        _channelReader = channelReader;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // WaitToReadAsync returns false once the channel is completed and empty, which ends the
        // service. Its cancellation exception is outside the try and leaves ExecuteAsync.
        while (await _channelReader.WaitToReadAsync(stoppingToken))
        {
            try
            {
                var batch = new List<CreateUserActivityRequest>();
                var batchStart = DateTime.UtcNow;

                // A batch closes once it holds at least 1000 items, 10 seconds have passed or the service stops.
                // Whole lists are added, so 990 items plus a list of 50 gives a batch of 1040.
                while (batch.Count < 1000 && DateTime.UtcNow - batchStart < TimeSpan.FromSeconds(10) &&
                       !stoppingToken.IsCancellationRequested)
                {
                    if (_channelReader.TryRead(out var request))
                    {
                        batch.AddRange(request);
                    }
                    else
                    {
                        // ContinueWith swallows the cancellation of Delay, so on shutdown the loop
                        // condition exits normally and the batch gathered so far is still written.
                        await Task.Delay(1000, stoppingToken).ContinueWith(_ => { }, TaskScheduler.Default);
                    }
                }

                if (batch.Count > 0)
                {
                    using var scope = _serviceProvider.CreateScope();
                    var writer = scope.ServiceProvider.GetRequiredService<IRawSqlWriter>();
                    // CancellationToken.None keeps a batch collected before shutdown from being
                    // cancelled partway through the insert.
                    await writer.InsertActivityEvents(batch, CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while trying consume user activity requests");

                using var scope = _serviceProvider.CreateScope();
                var cache = scope.ServiceProvider.GetRequiredService<ICacheService>();
                await cache.SetAsync("clickhouse:health:status", false, TimeSpan.FromMinutes(6), stoppingToken);
            }
        }
    }
}

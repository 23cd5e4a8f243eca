using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.AI.Services.Ingestion;

namespace WelveLia.AI.HostedServices;

/// <summary>
/// Background loop of file ingestion: claims queued upload jobs and runs each one in its own scope,
/// up to MaxConcurrency at once. Wakes on a queue signal or after PollInterval.
/// </summary>
public sealed class EventLogIngestionWorker(
    IServiceScopeFactory scopeFactory,
    IIngestionJobQueue queue,
    IOptions<IngestionWorkerOptions> options,
    ILogger<EventLogIngestionWorker> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var settings = options.Value;
        using var slots = new SemaphoreSlim(Math.Max(1, settings.MaxConcurrency));
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await slots.WaitAsync(stoppingToken);
                Guid? jobId;
                await using (var scope = scopeFactory.CreateAsyncScope())
                    jobId = await scope.ServiceProvider.GetRequiredService<IngestionJobClaimer>().TryClaimNextAsync(stoppingToken);
                if (jobId is null)
                {
                    slots.Release();
                    await queue.WaitAsync(settings.PollInterval, stoppingToken);
                    continue;
                }
                _ = RunAsync(jobId.Value, slots, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Цикл загрузки event log: ошибка опроса очереди");
                await Task.Delay(settings.PollInterval, stoppingToken).ContinueWith(_ => { }, TaskScheduler.Default);
            }
        }
    }

    private async Task RunAsync(Guid jobId, SemaphoreSlim slots, CancellationToken stoppingToken)
    {
        try
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<EventLogIngestionRunner>().RunAsync(jobId, stoppingToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Загрузка {JobId} завершилась ошибкой", jobId);
        }
        finally
        {
            slots.Release();
        }
    }
}

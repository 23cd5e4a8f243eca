/*
 * Runs a background loop that waits five minutes, calls the serializer's Cleanup, and logs the
 * number of removed entries at debug level only when it is above zero. An exception thrown by
 * Cleanup is logged as a warning and the loop goes on to the next interval.
 */
namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Periodically removes unused <see cref="SemaphoreSlim"/> instances from <see cref="MapCommandSerializer"/>
/// to prevent unbounded memory growth.
/// </summary>
public sealed class MapCommandSerializerCleanupService : BackgroundService
{
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromMinutes(5);

    private readonly MapCommandSerializer _serializer;
    private readonly ILogger<MapCommandSerializerCleanupService> _logger;

    public MapCommandSerializerCleanupService(
        MapCommandSerializer serializer,
        ILogger<MapCommandSerializerCleanupService> logger)
    {
        _serializer = serializer;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // The delay comes before the work, so the first cleanup runs five minutes after start;
            // cancelling stoppingToken makes Task.Delay throw OperationCanceledException outside
            // the try, which ends the loop.
            await Task.Delay(CleanupInterval, stoppingToken);

            try
            {
                var removed = _serializer.Cleanup();
                if (removed > 0)
                {
                    _logger.LogDebug("MapCommandSerializer cleanup: removed {Count} unused locks", removed);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Error during MapCommandSerializer cleanup");
            }
        }
    }
}

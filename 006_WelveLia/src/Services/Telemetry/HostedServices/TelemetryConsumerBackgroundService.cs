/*
 * Drains TelemetryActionsEvent items from a channel into batches of ten and writes per-action
 * press counts to Telemetry.Telemetry with one upsert per batch. The batch list lives across loop
 * iterations, so a partial batch waits for more events instead of being written. Each write runs
 * in its own DI scope to get a TelemetryDbContext.
 */
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Services.Telemetry.HostedServices;

public class TelemetryConsumerBackgroundService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<TelemetryConsumerBackgroundService> _logger;
    private readonly ChannelReader<TelemetryActionsEvent> _channelReader;

    public TelemetryConsumerBackgroundService(
        IServiceProvider serviceProvider,
        ILogger<TelemetryConsumerBackgroundService> logger,
        ChannelReader<TelemetryActionsEvent> channelReader)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _channelReader = channelReader;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var batch = new List<TelemetryActionsEvent>();
        while (await _channelReader.WaitToReadAsync(ct))
        {
            try
            {
                // Stops at ten even if more events are queued; the rest stay in the channel for
                // the next pass of the outer loop.
                while (_channelReader.TryRead(out var telemetryEvent))
                {
                    batch.Add(telemetryEvent);
                    if (batch.Count >= 10)
                    {
                        break;
                    }
                }

                // With fewer than ten collected, the events are kept and the loop waits for the
                // channel to offer more.
                if (batch.Count < 10)
                {
                    continue;
                }

                await ProcessTelemetryBatch(batch);
                batch.Clear();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while processing the background task.");
                // A failed write discards the whole batch, so those events are not retried.
                batch.Clear();
            }
        }
    }

    private async Task ProcessTelemetryBatch(List<TelemetryActionsEvent> batch)
    {
        using var scope = _serviceProvider.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<TelemetryDbContext>();

        const string sql = """
            INSERT INTO "Telemetry"."Telemetry" ("ActionName", "Count", "DateModified")
            SELECT unnest(@ActionName), unnest(@Count), unnest(@DateModified)
            ON CONFLICT ("ActionName")
            DO UPDATE SET
                "Count" = "Telemetry"."Telemetry"."Count" + EXCLUDED."Count",
                "DateModified" = EXCLUDED."DateModified";
            """;
        
        // Flattens all action names and counts each one, so events with [a, b] and [a] give a:2
        // and b:1; on conflict the count is added to the stored one and DateModified is
        // overwritten.
        var data = batch
            .SelectMany(a => a.PressedActionNames)
            .GroupBy(action => action)
            .Select(data => (ActionName: data.Key, Count: data.Count(), DateModified: DateTime.UtcNow))
            .ToArray();

        await dbContext.Database.ExecuteSqlRawAsync(sql,
            new NpgsqlParameter("@ActionName", data.Select(x => x.ActionName).ToArray()),
            new NpgsqlParameter("@Count", data.Select(x => x.Count).ToArray()),
            new NpgsqlParameter("@DateModified", data.Select(x => x.DateModified).ToArray())
        );
    }
}

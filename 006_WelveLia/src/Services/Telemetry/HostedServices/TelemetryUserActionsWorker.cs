using System.Threading.Channels;
using System.Threading.Tasks.Dataflow;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Services.Interfaces.Telemetry;

namespace WelveLia.Services.Telemetry.HostedServices;

public sealed record UserActionsEvent(
    Guid UserId,
    string[] Actions);

/// <summary>
/// Gathers user action events into batches of up to 10 and upserts per-user action counts into
/// "Telemetry"."UserActions".
/// </summary>
internal sealed class TelemetryUserActionsWorker : BackgroundService
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    private readonly IMetricsUserHasher userHasher;
    private readonly IServiceProvider serviceProvider;
    private readonly ILogger<TelemetryUserActionsWorker> logger;
    private readonly ChannelReader<UserActionsEvent> actionsReader;
    private readonly BatchBlock<UserActionsEvent> batcher;

    public TelemetryUserActionsWorker(
        IMetricsUserHasher userHasher,
        IServiceProvider serviceProvider,
        ILogger<TelemetryUserActionsWorker> logger,
        ChannelReader<UserActionsEvent> actionsReader)
    {
        this.userHasher = userHasher;
        this.serviceProvider = serviceProvider;
        this.logger = logger;
        this.actionsReader = actionsReader;
        
        // A full batch is emitted at 10 events, not 10 actions. The timer in ProcessEvents flushes
        // smaller batches.
        batcher = new BatchBlock<UserActionsEvent>(10);
    }

    protected override async Task ExecuteAsync(CancellationToken token)
    {
        // This sequence ends only when the batcher is completed.
        var batchesConsumer = batcher.ReceiveAllAsync(token);

        // Channel reading runs alongside the batch loop. It ends that loop by completing the
        // batcher once the channel closes.
        _ = Task.Run(() => ProcessEvents(token), token);
        await foreach (var batch in batchesConsumer)
        {
            try
            {
                await ProcessBatch(batch, token);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "An error occurred while processing the background task.");
            }
        }
    }

    private async Task ProcessEvents(CancellationToken token)
    {
        var eventsConsumer = actionsReader.ReadAllAsync(token);
        
        // Таймер нужен для отправки батча в том случае, если в него долго не поступило события.
        // Это регулируется в том методе, который отправляет в батч.
        // Используется конструктор без TimeSpan по причинам того, что изменяется момент до которого
        // нужно будет ожидать событие.
        await using var timer = new Timer(_ =>
        {
            batcher.TriggerBatch();
        });
        
        await foreach (var @event in eventsConsumer)
        {
            // Отправлять отдельные события после выполнения условий нельзя, т.к. каждое событие содержит
            // свои активности, которые нужно отправить отдельно. Это займет значительно больше времени.
            // Отправляем батч в память, после чего ждем 5 секунд, если никакой пользователь не выполнил действия
            // (но учитывайте, что нужно отправить до первых 10 пользователей)
            batcher.Post(@event);
            // The timer fires once and is re-armed on every event. A partial batch is therefore
            // sent 5 seconds after the most recent event arrived.
            timer.Change(Timeout, System.Threading.Timeout.InfiniteTimeSpan);
        }
        
        // После того как события закрыты, завершаем работу.
        batcher.Complete();
    }

    private async ValueTask ProcessBatch(
        UserActionsEvent[] batch,
        CancellationToken cancellationToken)
    {
        // Пустой батч нам не требуется для отправки в DbContext. Сама идея в ExecuteSqlInterpolatedAsync выполнить
        // в одну транзакцию и одну команду несколько действий.
        if (batch.Length == 0)
        {
            return;
        }

        // Мы создаем скоуп, чтобы распределить сервисы (которые обычно приходят как Scoped) по месту. Проще говоря, это
        // "контекстный" объект, который позволяет курировать состояния объектов, а также "делиться" с другими
        // сервисами.
        using var scope = serviceProvider.CreateScope();
        
        var database = scope.ServiceProvider.GetRequiredService<TelemetryDbContext>();
        // The licence id is read once per batch and is the same for every row.
        var clientId = scope.ServiceProvider.GetRequiredService<ILicenseConfigProvider>().GetLicenseUid();
        // The user id is hashed together with the licence id. Grouping by action, user hash and
        // client makes each conflict key appear once in the statement, which PostgreSQL requires
        // for ON CONFLICT DO UPDATE. Two events from one user that both press "Open" become one
        // row with Count 2.
        var preparedBatch = batch
            .SelectMany(@event => @event.Actions.Select(action => new
            {
                Action = action,
                
                ClientId = clientId,
                UserHash = userHasher.Hash(@event.UserId, clientId)
            }))
            .GroupBy(action => new
            {
                action.Action,
                action.UserHash,
                
                action.ClientId
            })
            .Select(group => new
            {
                group.Key.Action,
                group.Key.UserHash,
                group.Key.ClientId,
                
                Count = group.Count(),
                UpdatedOn = DateTimeOffset.UtcNow
            })
            .ToArray();

        // On an existing row, the new count is added to the stored count and the time is
        // overwritten.
        await database.Database.ExecuteSqlInterpolatedAsync($"""
            insert into "Telemetry"."UserActions" as action (
                "ClientId",
                "UserHash",
                "ActionName",
                "UpdatedOn",
                "Count"
            )
            select
                unnest({preparedBatch.Select(x => x.ClientId)}),
                unnest({preparedBatch.Select(x => x.UserHash)}),
                unnest({preparedBatch.Select(x => x.Action)}),
                unnest({preparedBatch.Select(x => x.UpdatedOn)}),
                unnest({preparedBatch.Select(x => x.Count)})
            on conflict (
                "ClientId",
                "UserHash",
                "ActionName"
            )
            do update set
                "UpdatedOn" = excluded."UpdatedOn",
                "Count" = action."Count" + excluded."Count"
            """,
            cancellationToken);
    }
}

using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections;

namespace WelveLia.Services.ProcessModeling.Projections;

/// <summary>
/// Drains EventStore.ProjectionOutbox: each message's events are projected by
/// <see cref="EventDispatcherProjector"/> in sequence order per aggregate, and the row is removed.
/// A failed message keeps its row with the attempt count and error; later messages of the same
/// aggregate wait behind it, and after <see cref="MaxAttempts"/> it is no longer taken.
/// </summary>
public class ProjectionOutboxWorker(IServiceScopeFactory scopes, IOptions<JsonSerializerOptions> jsonOptions,
    ILogger<ProjectionOutboxWorker> logger) : BackgroundService
{
    private const int MaxAttempts = 5;
    private const int BatchSize = 100;
    private static readonly TimeSpan Idle = TimeSpan.FromSeconds(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            int done = 0;
            try { done = await ProcessBatchAsync(stoppingToken); }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogError(ex, "Projection outbox pass failed");
            }
            if (done == 0)
                try { await Task.Delay(Idle, stoppingToken); } catch (OperationCanceledException) { }
        }
    }

    /// <summary>Projects one batch; returns how many messages were projected.</summary>
    public async Task<int> ProcessBatchAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();
        var messages = await db.ProjectionOutbox.AsNoTracking()
            .OrderBy(m => m.AggregateId).ThenBy(m => m.SequenceNumber)
            .Take(BatchSize).ToListAsync(ct);

        int done = 0;
        var blocked = new HashSet<Guid>();
        foreach (var m in messages)
        {
            if (blocked.Contains(m.AggregateId)) continue;
            if (m.ProjectionAttempts >= MaxAttempts) { blocked.Add(m.AggregateId); continue; }
            await using var itemScope = scopes.CreateAsyncScope();
            var itemDb = itemScope.ServiceProvider.GetRequiredService<PSDatabaseContext>();
            try
            {
                var events = JsonSerializer.Deserialize<List<DomainEvent>>(m.EventsJson, jsonOptions.Value) ?? [];
                await itemScope.ServiceProvider.GetRequiredService<EventDispatcherProjector>()
                    .ProjectAsync(m.AggregateId, m.BranchId, events, ct);
                await itemDb.ProjectionOutbox.Where(x => x.Id == m.Id).ExecuteDeleteAsync(ct);
                done++;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                blocked.Add(m.AggregateId);
                logger.LogError(ex, "Projection of outbox message {Id} ({AggregateId}) failed", m.Id, m.AggregateId);
                var error = ex.Message;
                var now = DateTimeOffset.UtcNow;
                await db.ProjectionOutbox.Where(x => x.Id == m.Id).ExecuteUpdateAsync(s => s
                    .SetProperty(x => x.ProjectionAttempts, x => x.ProjectionAttempts + 1)
                    .SetProperty(x => x.LastError, error)
                    .SetProperty(x => x.LastErrorAt, now), ct);
            }
        }
        return done;
    }
}

using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Projections;

/// <summary>
/// Replays domain events into the read model: each event goes, in order, to every
/// <see cref="IDomainEventHandler{TEvent}"/> registered for its type; the changes are saved once, and
/// the actions the handlers deferred run after that save.
/// </summary>
public class EventDispatcherProjector(IServiceProvider services, PSDatabaseContext db,
    IPostCommitActionCollector postCommit, ILogger<EventDispatcherProjector> logger)
{
    public async Task ProjectAsync(Guid aggregateId, Guid branchId, IReadOnlyCollection<DomainEvent> events, CancellationToken ct = default)
    {
        foreach (var e in events)
        {
            var handlerType = typeof(IDomainEventHandler<>).MakeGenericType(e.GetType());
            var handle = handlerType.GetMethod(nameof(IDomainEventHandler<DomainEvent>.HandleAsync))!;
            foreach (var handler in services.GetServices(handlerType))
                await (Task)handle.Invoke(handler, [e, db, ct])!;
        }
        await db.SaveChangesAsync(ct);
        logger.LogDebug("Projected {Count} events for {AggregateId}/{BranchId}", events.Count, aggregateId, branchId);

        foreach (var action in postCommit.DrainAll())
            await action(ct);
    }
}

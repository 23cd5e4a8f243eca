/*
 * Handles one domain event type against a database context that the caller supplies. TEvent is
 * contravariant, so a handler for a base event can stand in for derived events.
 */
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Projections;

public interface IDomainEventHandler<in TEvent> where TEvent : DomainEvent
{
    Task HandleAsync(TEvent domainEvent, PSDatabaseContext dbContext, CancellationToken ct = default);
}

/*
 * Entities expose a list of pending domain events, and the generic form adds a read-only Id.
 */
using WelveLia.Domain.Common.Entities;

namespace WelveLia.Domain.Common.Interfaces;

public interface IEntity
{
    List<DomainEvent> DomainEvents { get; }
}

public interface IEntity<TId> : IEntity
{
    TId Id { get; }
}

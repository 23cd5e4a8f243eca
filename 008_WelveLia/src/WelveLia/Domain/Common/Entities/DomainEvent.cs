/*
 * A base event type stamped with the UTC time at which the instance was created.
 */
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.Domain.Common.Entities;

public abstract class DomainEvent : IEvent
{
    public DateTime TriggeredOn { get; protected set; } = DateTime.UtcNow;
}

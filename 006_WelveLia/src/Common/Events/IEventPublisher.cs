/*
 * Single-method contract for publishing an IEvent instance asynchronously.
 */
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.Common.Events;

public interface IEventPublisher
{
    Task PublishAsync(IEvent @event);
}

/*
 * Wraps a single event value so it can be passed on unchanged.
 */
namespace WelveLia.Common.Events;

public class EventNotification<TEvent>
{
	public EventNotification(TEvent @event)
	{
		Event = @event;
	}

	public TEvent Event { get; }
}

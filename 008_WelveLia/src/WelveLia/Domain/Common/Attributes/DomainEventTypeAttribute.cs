/*
 * A class-only attribute that carries an event type string passed to its constructor.
 */
namespace WelveLia.Domain.Common.Attributes;

[AttributeUsage(AttributeTargets.Class)]
public class DomainEventTypeAttribute(string eventType) : Attribute
{
    public string EventType { get; } = eventType;
}

namespace WelveLia.Domain.ProcessModeling.Events;

/// <summary>
/// An event that adds its element to the map.
/// </summary>
public interface IElementCreatedEvent : IElementEvent;

namespace WelveLia.Domain.ProcessModeling.Events;

/// <summary>
/// An event that removes its element from the map.
/// </summary>
public interface IElementDeletedEvent : IElementEvent;

namespace WelveLia.Domain.Common.Interfaces;

/// <summary>
/// Marks an event that the event publisher sends.
/// </summary>
public interface IEvent;

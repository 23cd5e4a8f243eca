/*
 * Abstract base for map errors that stores the map ID alongside the message.
 */
namespace WelveLia.Domain.ProcessModeling.Exceptions;

public abstract class MapDomainException(Guid mapId, string message) : InvalidOperationException(message)
{
    public Guid MapId { get; } = mapId;
}

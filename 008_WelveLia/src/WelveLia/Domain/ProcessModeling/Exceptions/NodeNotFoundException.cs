/*
 * Raised when a node ID is absent from the given map.
 */
namespace WelveLia.Domain.ProcessModeling.Exceptions;

public class NodeNotFoundException(Guid mapId, Guid nodeId)
    : MapDomainException(mapId, $"Node with ID '{nodeId}' was not found in map '{mapId}'.")
{
    public Guid NodeId { get; } = nodeId;
}

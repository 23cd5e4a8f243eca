/*
 * Raised for a duplicate node ID within a map; the base class keeps the map ID.
 */
namespace WelveLia.Domain.ProcessModeling.Exceptions;

public class NodeAlreadyExistsException(Guid mapId, Guid nodeId)
    : MapDomainException(mapId, $"Node with ID '{nodeId}' already exists in map '{mapId}'.")
{
    public Guid NodeId { get;} = nodeId;
}

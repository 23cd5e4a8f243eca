/*
 * Raised when a node lacks a link to an object source; exposes the node's ID.
 */
namespace WelveLia.Domain.ProcessModeling.Exceptions;

public class NodeNotLinkedToObjectSourceException(Guid mapId, Guid nodeId)
   : MapDomainException(mapId, $"Node '{nodeId}' in map '{mapId}' is not linked to an object source.")
{
    public Guid NodeId { get; } = nodeId;
}

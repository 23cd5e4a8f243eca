/*
 * Raised when a node is expected to link to a map but has no link.
 */
namespace WelveLia.Domain.ProcessModeling.Exceptions;

public class NodeNotLinkedException(Guid mapId, Guid nodeId)
    : MapDomainException(mapId, $"Node '{nodeId}' in map '{mapId}' is not linked to any map.")
{
    public Guid NodeId { get; } = nodeId;
}

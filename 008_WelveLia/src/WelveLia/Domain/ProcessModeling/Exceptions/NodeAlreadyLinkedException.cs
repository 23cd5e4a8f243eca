/*
 * Raised when a node already links to a child map; exposes that existing map's ID alongside the
 * node ID.
 */
namespace WelveLia.Domain.ProcessModeling.Exceptions;

public class NodeAlreadyLinkedException(Guid mapId, Guid nodeId, Guid existingChildMapId)
    : MapDomainException(mapId, $"Node '{nodeId}' in map '{mapId}' is already linked to map '{existingChildMapId}'.")
{
    public Guid NodeId { get; } = nodeId;

    public Guid ExistingChildMapId { get; } = existingChildMapId;
}

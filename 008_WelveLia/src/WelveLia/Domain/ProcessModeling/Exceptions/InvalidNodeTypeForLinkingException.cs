/*
 * Raised when a node's type cannot be linked to a nested map; exposes the node ID and the
 * offending type string.
 */
namespace WelveLia.Domain.ProcessModeling.Exceptions;

public class InvalidNodeTypeForLinkingException(Guid mapId, Guid nodeId, string nodeType)
    : MapDomainException(mapId, $"Node '{nodeId}' in map '{mapId}' has type '{nodeType}' which cannot be linked to a nested map.")
{
    public Guid NodeId { get; } = nodeId;

    public string NodeType { get; } = nodeType;
}

namespace WelveLia.Domain.ProcessModeling.Exceptions;

/// <summary>
/// Exception thrown when trying to create a reference to another map from a node type that doesn't support references
/// </summary>
/// <param name="mapId">ID of the map</param>
/// <param name="nodeId">ID of the node</param>
/// <param name="nodeType">Type of the node</param>
public class InvalidNodeTypeForReferencingException(Guid mapId, Guid nodeId, string nodeType)
    : MapDomainException(mapId, $"Node '{nodeId}' in map '{mapId}' has type '{nodeType}' which cannot have a reference to another map.")
{
    /// <summary>
    /// NodeId and NodeType repeat the constructor arguments, so handlers can report them without
    /// parsing the message. MapId comes from the base.
    /// </summary>
    public Guid NodeId { get; } = nodeId;

    public string NodeType { get; } = nodeType;
}

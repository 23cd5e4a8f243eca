namespace WelveLia.Domain.ProcessModeling.Exceptions;

/// <summary>
/// Thrown when attempting to change the label of an object instance node.
/// Object instance labels are always derived from the linked object source and cannot be overridden directly.
/// </summary>
public class ObjectInstanceLabelReadOnlyException(Guid mapId, Guid nodeId)
  : MapDomainException(mapId, $"Node '{nodeId}' in map '{mapId}' is an object instance and its label cannot be changed.")
{
    /// <summary>
    /// Only the node ID is kept; the attempted new label is neither stored nor in the message.
    /// </summary>
    public Guid NodeId { get; } = nodeId;
}
